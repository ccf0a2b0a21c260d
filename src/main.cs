/*
 * Runs a desktop game as a local web app: DogServer unpacks the embedded asset zip into memory,
 * listens on a loopback port the OS picks, and answers hand-parsed HTTP requests with those assets
 * or with the save file at api/save. DogContext shows a tray icon and opens Edge in app mode on
 * the server's URL, then disposes the server when the tray's exit item ends the message loop. The
 * per-run Token is injected into index.html and has to come back in the X-DogWalk-Token header
 * before a save is read or written. Main also has two command-line test modes that run the same
 * server without the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class DogServer : IDisposable {
    readonly TcpListener listener;
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    readonly object saveLock = new object();
    readonly string savePath;
    volatile bool running = true;
    /// <summary>
    /// Same 2,000,000 limit that Handle puts on Content-Length.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2000000 };
    public string Token { get; private set; }
    public int Port { get; private set; }
    public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

    public DogServer(string directory = null) {
        Token = Guid.NewGuid().ToString("N");
        directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DOG WALK", "saves");
        Directory.CreateDirectory(directory);
        savePath = Path.Combine(directory, "walk.json");
        // Each non-directory entry of the embedded zip is copied into files, with backslashes
        // turned into slashes so keys match request paths.
        using (Stream asset = Assembly.GetExecutingAssembly().GetManifestResourceStream("dogwalk.assets"))
        using (ZipArchive zip = new ZipArchive(asset, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in zip.Entries)
                if (!entry.FullName.EndsWith("/")) using (Stream s = entry.Open()) using (MemoryStream copy = new MemoryStream()) {
                    s.CopyTo(copy); files[entry.FullName.Replace('\\', '/')] = copy.ToArray();
                }
        // Port 0 lets the OS pick a free port, and Port is read back only after Start has bound
        // the endpoint.
        listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task.Run(Listen);
    }
    void Listen() {
        // Dispose clears running and stops the listener, which makes the blocked accept throw so
        // the catch leaves the loop; errors while running are swallowed and accepting continues.
        while (running) try {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Handle(client));
        } catch { if (!running) break; }
    }
    bool Valid(string text) {
        try {
            Dictionary<string, object> d = json.DeserializeObject(text) as Dictionary<string, object>;
            // Only a JSON object with version 1 and the keys achievements and bestScore passes;
            // parse errors, or text such as null that is not an object, give false.
            return d != null && d.ContainsKey("version") && Convert.ToInt32(d["version"]) == 1 && d.ContainsKey("achievements") && d.ContainsKey("bestScore");
        } catch { return false; }
    }
    byte[] ReadSave() {
        lock (saveLock) {
            // The main file is tried before its .backup, and the first that passes Valid is
            // returned.
            foreach (string path in new[] { savePath, savePath + ".backup" }) if (File.Exists(path)) {
                string text = File.ReadAllText(path);
                if (Valid(text)) return Encoding.UTF8.GetBytes(text);
            }
            // A main file that exists but fails, with no valid backup, throws and is left in
            // place; with no main file the body is the JSON literal null, even if an invalid
            // backup exists.
            if (File.Exists(savePath)) throw new InvalidDataException("存档无法读取，原文件已保留。");
            return Encoding.UTF8.GetBytes("null");
        }
    }
    void WriteSave(byte[] body, bool archive) {
        // Validation runs before the lock, so a rejected body never touches disk.
        string text = Encoding.UTF8.GetString(body); if (!Valid(text)) throw new InvalidDataException();
        lock (saveLock) {
            // The body goes to .pending first, and File.Replace then swaps it in while keeping the
            // previous save as the .backup that ReadSave falls back to.
            string temp = savePath + ".pending"; File.WriteAllBytes(temp, body);
            // The archive copy name carries a UTC timestamp plus a GUID, so two archives in the
            // same second get different names.
            if (File.Exists(savePath)) { if (archive) File.Copy(savePath, savePath + ".before-reset-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json"); File.Replace(temp, savePath, savePath + ".backup", true); }
            else File.Move(temp, savePath);
        }
    }
    static string Mime(string path) {
        // Unlisted extensions, such as .png, are sent as application/octet-stream.
        switch (Path.GetExtension(path).ToLowerInvariant()) {
            case ".html": return "text/html; charset=utf-8"; case ".js": return "text/javascript; charset=utf-8"; case ".css": return "text/css; charset=utf-8";
            case ".mp4": return "video/mp4"; case ".jpg": return "image/jpeg"; case ".svg": return "image/svg+xml"; case ".json": return "application/json"; default: return "application/octet-stream";
        }
    }
    void Handle(TcpClient client) {
        using (client) {
            try {
                client.ReceiveTimeout = 10000; client.SendTimeout = 10000; NetworkStream stream = client.GetStream();
                List<byte> buffer = new List<byte>(); int b;
                // Reads byte by byte until the blank line after the headers, end of stream, or
                // 16384 bytes, leaving any request body unread for the save branch.
                while (buffer.Count < 16384 && (b = stream.ReadByte()) >= 0) { buffer.Add((byte)b); int n = buffer.Count; if (n >= 4 && buffer[n - 4] == 13 && buffer[n - 3] == 10 && buffer[n - 2] == 13 && buffer[n - 1] == 10) break; }
                string[] lines = Encoding.ASCII.GetString(buffer.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] request = lines[0].Split(' '); if (request.Length < 2) return;
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Names are split at the first colon, and a repeated header keeps its last value.
                for (int i = 1; i < lines.Length; i++) { int split = lines[i].IndexOf(':'); if (split > 0) headers[lines[i].Substring(0, split)] = lines[i].Substring(split + 1).Trim(); }
                if (!headers.ContainsKey("Host") || headers["Host"] != "127.0.0.1:" + Port) { Reply(stream, 403, new byte[0], "text/plain", null, false); return; }
                // Drops the query, percent-decodes, and strips leading slashes, so / and /?x both
                // become index.html; decoding comes before the check below, so encoded dots are
                // caught too.
                string requestPath = Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/'); if (requestPath.Length == 0) requestPath = "index.html";
                if (requestPath.Contains("..") || requestPath.Contains("\\") || requestPath.Contains(":")) { Reply(stream, 403, new byte[0], "text/plain", null, false); return; }
                if (requestPath == "api/save") {
                    // Needs the Token header; an Origin header, if present, has to equal the URL
                    // without its trailing slash, while a request with no Origin passes on the
                    // token alone.
                    bool trusted = headers.ContainsKey("X-DogWalk-Token") && headers["X-DogWalk-Token"] == Token && (!headers.ContainsKey("Origin") || headers["Origin"] == Url.TrimEnd('/'));
                    if (request[0] == "GET") { Reply(stream, trusted ? 200 : 403, trusted ? ReadSave() : new byte[0], "application/json", null, false); return; }
                    int length = 0; if (request[0] != "POST" || !headers.ContainsKey("Content-Length") || !int.TryParse(headers["Content-Length"], out length) || length < 1 || length > 2000000) { Reply(stream, 400, new byte[0], "text/plain", null, false); return; }
                    byte[] body = new byte[length]; int offset = 0;
                    // The whole body is read before the token check, and a stream that ends early
                    // throws and becomes a 500.
                    while (offset < length) { int read = stream.Read(body, offset, length - offset); if (read <= 0) throw new IOException(); offset += read; }
                    if (!trusted) { Reply(stream, 403, new byte[0], "text/plain", null, false); return; }
                    // Only the presence of X-DogWalk-Archive matters. An invalid body throws in
                    // WriteSave and reaches the 500 reply below.
                    WriteSave(body, headers.ContainsKey("X-DogWalk-Archive")); Reply(stream, 200, Encoding.UTF8.GetBytes("{\"saved\":true}"), "application/json", null, false); return;
                }
                if (request[0] != "GET" && request[0] != "HEAD") { Reply(stream, 405, new byte[0], "text/plain", null, false); return; }
                byte[] data; if (!files.TryGetValue(requestPath, out data)) { Reply(stream, 404, Encoding.UTF8.GetBytes("Not found"), "text/plain", null, false); return; }
                // A script setting DOG_WALK_NATIVE.token is added after every <head>, which is how
                // the page learns the Token for api/save.
                if (requestPath == "index.html") data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace("<head>", "<head><script>globalThis.DOG_WALK_NATIVE={token:'" + Token + "'};</script>"));
                Reply(stream, 200, data, Mime(requestPath), headers.ContainsKey("Range") ? headers["Range"] : null, request[0] == "HEAD");
            } catch { try { Reply(client.GetStream(), 500, Encoding.UTF8.GetBytes("Unable to read or save; original retained"), "text/plain", null, false); } catch {} }
        }
    }
    static void Reply(Stream stream, int status, byte[] data, string mime, string range, bool head) {
        long start = 0, end = data.Length - 1; string extra = "";
        if (status == 200 && range != null) try {
            if (!range.StartsWith("bytes=") || range.Contains(",")) throw new FormatException();
            // For 1000 bytes, bytes=100-199 gives 206 with Content-Range bytes 100-199/1000;
            // bytes=-500 gives 500-999; an end past the data is cut to 999.
            string[] parts = range.Substring(6).Split('-'); if (parts[0].Length == 0) start = Math.Max(0, data.Length - long.Parse(parts[1]));
            else { start = long.Parse(parts[0]); if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1])); }
            // A start at or past the end, or a malformed range such as bytes=2000- on 1000 bytes,
            // becomes 416 with an empty body because end is reset to -1.
            if (start < 0 || start > end || start >= data.Length) throw new FormatException();
            status = 206; extra = "Content-Range: bytes " + start + "-" + end + "/" + data.Length + "\r\n";
        } catch { status = 416; extra = "Content-Range: bytes */" + data.Length + "\r\n"; start = 0; end = -1; }
        long length = Math.Max(0, end - start + 1);
        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 206 ? "Partial Content" : status == 200 ? "OK" : "Error") + "\r\nContent-Type: " + mime + "\r\nContent-Length: " + length + "\r\nAccept-Ranges: bytes\r\nCache-Control: no-cache\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n" + extra + "\r\n");
        stream.Write(header, 0, header.Length); if (!head && length > 0) stream.Write(data, (int)start, (int)length); stream.Flush();
    }
    public void Dispose() { running = false; listener.Stop(); }
}

/// <summary>
/// Keeps running when Edge closes; only the exit menu item ends the message loop.
/// </summary>
sealed class DogContext : ApplicationContext {
    readonly DogServer server;
    readonly NotifyIcon tray;
    Process edge;
    public DogContext(DogServer s) {
        server = s;
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "DOG WALK", Visible = true };
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("继续散步", null, delegate { Open(); });
        menu.Items.Add("退出游戏", null, delegate { ExitThread(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { Open(); };
        Open();
    }
    void Open() {
        // Does nothing while the Edge process from the last call is still running.
        if (edge != null && !edge.HasExited) return;
        string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string edgePath = Path.Combine(root, "Microsoft\\Edge\\Application\\msedge.exe");
        // If msedge.exe is in neither Program Files folder, the exception thrown from the
        // constructor reaches Main's message box.
        if (!File.Exists(edgePath)) edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
        if (!File.Exists(edgePath)) throw new FileNotFoundException("Windows 版使用 Microsoft Edge 运行。也可以直接打开 HTML 试玩版。");
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DOG WALK", "browser-profile");
        // A separate user-data directory keeps this window's profile apart from the user's normal
        // Edge profile.
        edge = Process.Start(new ProcessStartInfo(edgePath, "--app=" + server.Url + " --user-data-dir=\"" + profile + "\" --no-first-run --disable-background-mode") { UseShellExecute = false, CreateNoWindow = true });
    }
    protected override void ExitThreadCore() {
        tray.Visible = false; tray.Dispose();
        if (edge != null && !edge.HasExited) edge.CloseMainWindow();
        server.Dispose(); base.ExitThreadCore();
    }
}

static class Program {
    [STAThread]
    static void Main(string[] args) {
        try {
            // --test-server keeps a server alive indefinitely and writes its URL and token to
            // server.json.
            if (args.Length == 2 && args[0] == "--test-server") {
                string root = Path.GetFullPath(args[1]); Directory.CreateDirectory(root);
                using (DogServer server = new DogServer(Path.Combine(root, "saves"))) {
                    File.WriteAllText(Path.Combine(root, "server.json"), "{\"url\":\"" + server.Url + "\",\"token\":\"" + server.Token + "\"}");
                    Thread.Sleep(Timeout.Infinite);
                }
                return;
            }
            // --smoke-test checks the injected script, posts a minimal valid save with the token
            // and Origin, and looks for 88 in walk.json.
            if (args.Length == 1 && args[0] == "--smoke-test") {
                string temp = Path.Combine(Path.GetTempPath(), "dogwalk-test-" + Guid.NewGuid().ToString("N"));
                using (DogServer server = new DogServer(temp))
                using (WebClient client = new WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    string page = client.DownloadString(server.Url);
                    if (!page.Contains("DOG_WALK_NATIVE")) throw new Exception("Native bridge missing");
                    client.Headers["X-DogWalk-Token"] = server.Token;
                    client.Headers["Origin"] = server.Url.TrimEnd('/');
                    client.Headers["Content-Type"] = "application/json";
                    client.UploadString(server.Url + "api/save", "{\"version\":1,\"achievements\":[],\"bestScore\":88}");
                    if (!File.ReadAllText(Path.Combine(temp, "walk.json")).Contains("88")) throw new Exception("Disk save failed");
                }
                return;
            }
            using (DogServer server = new DogServer(null)) {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new DogContext(server));
            }
        } catch (Exception error) {
            // Test modes report failure only through exit code 1, while a normal run shows the
            // message in a dialog.
            if (Array.IndexOf(args, "--smoke-test") >= 0 || Array.IndexOf(args, "--test-server") >= 0) Environment.ExitCode = 1;
            else MessageBox.Show(error.Message, "DOG WALK · 暂时无法开始", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
