/*
 * Runs the built program under mono and checks it end to end through raw sockets, files and child
 * processes. Dog starts one server in a fresh temp directory, waits for the server to write
 * server.json with its URL and token, then sends hand-built HTTP/1.1 requests and reads each reply
 * until the server closes the connection. The tests cover page serving with HEAD and byte ranges,
 * saves with backup and archive copies, recovery from a broken save, the host, token, origin and
 * path guards, smoke-test mode, the page rendered by a headless browser, and tray mode launching a
 * browser script. Disposing a Dog kills the server's process tree before deleting its directory.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DogWalk.Tests;

// The built DogWalk.exe under mono with --test-server, reached over raw HTTP so that odd requests
// (a wrong Host, an escaped "..") reach the server exactly as written.
sealed class Dog : IDisposable {
    public static readonly string Root = FindRoot(AppContext.BaseDirectory), Exe = Path.Combine(Root, "src", "bin", "Release", "net48", "DogWalk.exe");
    public readonly string Dir = Directory.CreateTempSubdirectory("dogwalk-").FullName;
    public readonly string Url, Token, Auth;
    public string Walk => Path.Combine(Dir, "saves", "walk.json");
    readonly Process process;

    public Dog() {
        // The server runs with the temp directory as both its working directory and its argument,
        // so saves and server.json land there.
        process = Start(new ProcessStartInfo("mono") { WorkingDirectory = Dir }, "--test-server", Dir);
        string file = Path.Combine(Dir, "server.json");
        // Polls every 100 ms; the filter retries read or parse failures, such as a file not yet
        // written or only half written, until i reaches 300 (about 30 seconds), after which the
        // exception escapes the constructor.
        for (int i = 0; ; i++) try {
            JsonElement json = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            Url = json.GetProperty("url").GetString()!; Token = json.GetProperty("token").GetString()!; break;
        } catch (Exception) when (i < 300) { Thread.Sleep(100); }
        // A complete header line ending in CRLF, so it can be prefixed to other headers.
        Auth = "X-DogWalk-Token: " + Token + "\r\n";
    }
    /// <summary>
    /// Walks up one folder per call; if no parent holds the project, the null parent ends the
    /// recursion in an exception.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "src", "DogWalk.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    public static Process Start(ProcessStartInfo info, params string[] args) {
        info.ArgumentList.Add(Exe); foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
    // Bodies are read as Latin-1 so that lengths and ranges count bytes.
    public (int Status, string Head, string Body) Send(string method, string path, string headers = "", string body = "") {
        int port = new Uri(Url).Port;
        using TcpClient client = new("127.0.0.1", port);
        NetworkStream stream = client.GetStream();
        // Host is added only when the caller sends none, which lets a test send a foreign Host.
        string host = headers.Contains("Host:") ? "" : "Host: 127.0.0.1:" + port + "\r\n";
        // Only POST gets a Content-Length, counted in UTF-8 bytes to match the bytes written
        // below.
        string length = method == "POST" ? "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" : "";
        stream.Write(Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\n" + host + headers + length + "\r\n" + body));
        // CopyTo returns only when the server closes the socket, so each call relies on one reply
        // per connection.
        MemoryStream reply = new(); stream.CopyTo(reply);
        string text = Encoding.Latin1.GetString(reply.ToArray()); int split = text.IndexOf("\r\n\r\n");
        // The status is characters 9 to 11 of "HTTP/1.1 200 …"; a reply without a blank line gives
        // split -1 and the slice throws.
        return (int.Parse(text.Substring(9, 3)), text[..split], text[(split + 4)..]);
    }
    public (int Status, string Head, string Body) Post(string save, string headers = "") => Send("POST", "/api/save", Auth + headers, save);
    public void Dispose() { process.Kill(true); process.WaitForExit(); Directory.Delete(Dir, true); }
}

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class DogWalkTests {
    const string First = "{\"version\":1,\"achievements\":[],\"bestScore\":3}", Second = "{\"version\":1,\"achievements\":[\"walk\"],\"bestScore\":9}";

    [Fact]
    public void ServesThePageWithTokenHeadAndRanges() {
        using Dog dog = new();
        // Because of Latin-1, n is the page size in bytes.
        var page = dog.Send("GET", "/"); int n = page.Body.Length;
        Assert.Equal(200, page.Status); Assert.Contains("DOG_WALK_NATIVE", page.Body); Assert.Contains(dog.Token, page.Body);
        var head = dog.Send("HEAD", "/index.html");
        // The HEAD length matches GET /, so / serves index.html.
        Assert.Contains("Content-Length: " + n + "\r\n", head.Head); Assert.Equal("", head.Body);
        // A suffix range: with n = 1000 it asks for bytes 990 to 999.
        var tail = dog.Send("GET", "/", "Range: bytes=-10\r\n");
        Assert.Equal(206, tail.Status); Assert.Equal(page.Body[^10..], tail.Body);
        Assert.Contains("Content-Range: bytes " + (n - 10) + "-" + (n - 1) + "/" + n, tail.Head);
        // A range starting at n lies past the last byte.
        Assert.Equal(416, dog.Send("GET", "/", "Range: bytes=" + n + "-\r\n").Status);
        Assert.Equal(404, dog.Send("GET", "/missing.js").Status);
        Assert.Equal(405, dog.Send("POST", "/index.html").Status);
    }

    [Fact]
    public void SavesKeepBackupAndBeforeResetCopy() {
        using Dog dog = new();
        // With no save file the API returns JSON null.
        Assert.Equal("null", dog.Send("GET", "/api/save", dog.Auth).Body);
        Assert.Equal("{\"saved\":true}", dog.Post(First).Body);
        Assert.Equal(First, File.ReadAllText(dog.Walk)); Assert.Equal(First, dog.Send("GET", "/api/save", dog.Auth).Body);
        // Writing Second moves the previous content into walk.json.backup.
        dog.Post(Second); Assert.Equal(First, File.ReadAllText(dog.Walk + ".backup"));
        // The archive header copies the current save (Second) to a before-reset file before First
        // replaces it; Assert.Single requires exactly one such copy.
        Assert.Equal(200, dog.Post(First, "X-DogWalk-Archive: 1\r\n").Status);
        Assert.Equal(Second, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(dog.Walk)!, "walk.json.before-reset-*.json"))));
    }

    [Fact]
    public void UnreadableSaveIsKeptOrFallsBackToBackup() {
        using Dog dog = new();
        File.WriteAllText(dog.Walk, "{broken");
        // With no backup the broken file is neither served nor overwritten.
        Assert.Equal(500, dog.Send("GET", "/api/save", dog.Auth).Status); Assert.Equal("{broken", File.ReadAllText(dog.Walk));
        File.WriteAllText(dog.Walk + ".backup", First);
        Assert.Equal(First, dog.Send("GET", "/api/save", dog.Auth).Body);
    }

    [Fact]
    public void GuardsRefuseForeignOrInvalidRequests() {
        using Dog dog = new();
        Assert.Equal(403, dog.Send("GET", "/", "Host: evil.example\r\n").Status);
        // No token, a wrong token, and a right token with a foreign Origin are each refused for
        // both reading and writing.
        foreach (string auth in new[] { "", "X-DogWalk-Token: wrong\r\n", dog.Auth + "Origin: http://evil.example\r\n" }) {
            Assert.Equal(403, dog.Send("GET", "/api/save", auth).Status); Assert.Equal(403, dog.Send("POST", "/api/save", auth, First).Status);
        }
        // An escaped dot-dot and an escaped backslash are both refused.
        Assert.Equal(403, dog.Send("GET", "/%2e%2e/walk.json").Status); Assert.Equal(403, dog.Send("GET", "/saves%5cwalk.json").Status);
        // Version 2 and a missing bestScore fail with 500, and an empty body gets 400; none of
        // them creates a save.
        Assert.Equal(500, dog.Post(First.Replace("\"version\":1", "\"version\":2")).Status);
        Assert.Equal(500, dog.Post("{\"version\":1,\"achievements\":[]}").Status);
        Assert.Equal(400, dog.Post("").Status);
        Assert.False(File.Exists(dog.Walk));
    }

    [Fact]
    public void SmokeTestExitsZero() {
        using Process smoke = Dog.Start(new ProcessStartInfo("mono"), "--smoke-test");
        // Fails if the smoke test runs longer than 60 seconds.
        Assert.True(smoke.WaitForExit(60000)); Assert.Equal(0, smoke.ExitCode);
    }

    [Fact]
    public void PageShowsTheSavedBestScore() {
        using Dog dog = new();
        dog.Post("{\"version\":1,\"achievements\":[],\"bestScore\":42}");
        // The Edge stand-in adds the flags that chromium needs on this machine.
        ProcessStartInfo info = new(Path.Combine(Dog.Root, "stubs", "msedge")) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The virtual time budget lets page scripts run before --dump-dom prints the DOM, so the
        // saved score can appear in it.
        foreach (string arg in new[] { "--headless", "--disable-gpu", "--no-first-run", "--user-data-dir=" + Path.Combine(dog.Dir, "profile"), "--virtual-time-budget=5000", "--dump-dom", dog.Url }) info.ArgumentList.Add(arg);
        using Process chromium = Process.Start(info)!;
        // Stderr is drained so the browser cannot block on a full pipe while stdout is read to the
        // end.
        chromium.ErrorDataReceived += delegate { }; chromium.BeginErrorReadLine();
        Assert.Contains("<b id=\"best\">42</b>", chromium.StandardOutput.ReadToEnd());
    }

    [Fact]
    public async Task TrayProgramOpensThePageInEdgeAppWindow() {
        string dir = Directory.CreateTempSubdirectory("dogwalk-").FullName, record = Path.Combine(dir, "edge-args");
        // Mono checks the Edge path with its backslashes literally and runs it with slashes.
        Directory.CreateDirectory(Path.Combine(dir, "Microsoft/Edge/Application"));
        foreach (string edge in new[] { @"Microsoft\Edge\Application\msedge.exe", "Microsoft/Edge/Application/msedge.exe" }) {
            // The script writes its arguments one per line to a temp file and renames it, so the
            // polling loop never reads a half-written record.
            File.WriteAllText(Path.Combine(dir, edge), "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + record + ".tmp' && mv '" + record + ".tmp' '" + record + "'\n");
            File.SetUnixFileMode(Path.Combine(dir, edge), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        ProcessStartInfo info = new("xvfb-run") { WorkingDirectory = dir, ArgumentList = { "-a", "mono" } };
        // HOME points into the temp directory, and XDG_DATA_HOME is removed so the profile path
        // falls under HOME/.local/share.
        info.Environment["HOME"] = dir; info.Environment.Remove("XDG_DATA_HOME");
        using Process program = Dog.Start(info);
        try {
            // Waits up to about 30 seconds; if the record never appears, ReadAllLines throws.
            for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
            string[] args = File.ReadAllLines(record);
            Assert.Matches("^--app=http://127\\.0\\.0\\.1:[0-9]+/$", args[0]);
            Assert.Equal("--user-data-dir=" + Path.Combine(dir, ".local/share/DOG WALK/browser-profile"), args[1]);
            // Dropping the six characters of "--app=" leaves the page URL, which must embed a
            // 32-digit hex token.
            Assert.Matches("DOG_WALK_NATIVE=\\{token:'[0-9a-f]{32}'\\}", await new HttpClient().GetStringAsync(args[0][6..]));
        } finally { program.Kill(true); program.WaitForExit(); Directory.Delete(dir, true); }
    }
}
