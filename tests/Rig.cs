using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace PrusaDiscordNotify.Tests;

// The camera stand-in, started once for the tests that share it.
public sealed class Camera : IDisposable
{
    /// <summary>
    /// Chosen before the script starts and passed to it after the script path.
    /// </summary>
    public readonly int Port = Rig.FreePort();
    private readonly Process _process;

    public Camera()
    {
        _process = Rig.Launch("/usr/bin/python3", Rig.StubsDir, [Path.Combine(Rig.StubsDir, "buddycam.py"), Port.ToString()]);
        // Blocks until the port accepts TCP connections, so no test starts the program before the
        // camera listens.
        Rig.WaitListening(Port);
    }

    public void Dispose() => Rig.End(_process);
}

// One test's printer and webhook stand-ins, its folders and the program runs it starts.
public sealed class Rig : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binary's folder; see FindStubs.
    /// </summary>
    public static readonly string StubsDir = FindStubs(AppContext.BaseDirectory);
    /// <summary>
    /// How long AssertNoPost waits before checking that a post is absent.
    /// </summary>
    public static readonly TimeSpan TwoPolls = TimeSpan.FromSeconds(11);
    public readonly string Dir = Directory.CreateTempSubdirectory("prusa-notify-").FullName;
    public readonly int PrinterPort = FreePort(), WebhookPort = FreePort();
    private readonly int _cameraPort;
    /// <summary>
    /// Every process this rig starts, so Dispose can end them all.
    /// </summary>
    private readonly List<Process> _processes = new();

    public Rig(int cameraPort)
    {
        _cameraPort = cameraPort;
        try
        {
            Directory.CreateDirectory(Posts);
            Directory.CreateDirectory(Printer);
            // Edit changes these copies, so the files under stubs stay as they are for every rig.
            foreach (var file in Directory.GetFiles(Path.Combine(StubsDir, "printer")))
                File.Copy(file, Path.Combine(Printer, Path.GetFileName(file)));
            StartPrinter(PrinterPort);
            _processes.Add(Launch("python3", Dir, [Path.Combine(StubsDir, "discord_webhook.py"), WebhookPort.ToString(), Posts]));
            WaitListening(WebhookPort);
        }
        catch { Dispose(); throw; } // no stand-in outlives a rig that failed to start
    }

    public string Posts => Path.Combine(Dir, "posts");
    public string Printer => Path.Combine(Dir, "printer");

    public void StartPrinter(int port)
    {
        _processes.Add(Launch("python3", Dir, [Path.Combine(StubsDir, "prusalink.py"), port.ToString(), Printer, "secret"]));
        WaitListening(port);
    }

    // Starts the program in its own folder, with a config.json pointing at the stand-ins.
    public App Start(Dictionary<string, object>? settings = null, string folder = "app")
    {
        var config = new Dictionary<string, object>
        {
            ["printer_name"] = "MK4",
            ["api_base_url"] = $"http://127.0.0.1:{PrinterPort}/api/v1/",
            ["api_key"] = "secret",
            ["DC_Webhook"] = $"http://127.0.0.1:{WebhookPort}/webhook",
            ["rtspUrl"] = $"rtsp://127.0.0.1:{_cameraPort}/live",
        };
        // Settings replace defaults key by key, and keys the defaults lack, such as
        // MinPostInterval, are added.
        foreach (var kv in settings ?? new()) config[kv.Key] = kv.Value;
        // CreateDirectory also returns a folder that already exists, so Start can reuse a folder
        // and overwrite its config.json.
        var work = Directory.CreateDirectory(Path.Combine(Dir, folder)).FullName;
        File.WriteAllText(Path.Combine(work, "config.json"), JsonSerializer.Serialize(config));
        return Run(work);
    }

    public App Run(string work)
    {
        var app = new App(work);
        // Tracked so Dispose kills it even if the test never ends it.
        _processes.Add(app.Process);
        return app;
    }

    // Edits the printer's files, as the printer itself would move on.
    public void Edit(string file, Action<JsonNode> change)
    {
        var path = Path.Combine(Printer, file);
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        change(json);
        // The whole file is written back in compact form; its data is kept but not its layout.
        File.WriteAllText(path, json.ToJsonString());
    }

    public JsonNode WaitPost(int n)
    {
        // Posts are stored as 1.json, 2.json and so on in arrival order.
        var path = Path.Combine(Posts, $"{n}.json");
        Until(() => File.Exists(path));
        // Returns the first embed, so tests read title, color, description and fields from it
        // directly.
        return JsonNode.Parse(File.ReadAllText(path))!["embeds"]![0]!;
    }

    public void AssertNoPost(int n)
    {
        // This check can only pass after the full wait, so each call costs 11 seconds.
        Thread.Sleep(TwoPolls);
        Assert.False(File.Exists(Path.Combine(Posts, $"{n}.json")), $"post {n} came");
    }

    public void Dispose()
    {
        // Processes are ended before the folder is deleted, so none is still writing into it.
        _processes.ForEach(End);
        Directory.Delete(Dir, true);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitListening(int port) => Until(() =>
    {
        using var client = new TcpClient();
        // Connecting succeeds only once something listens; a refused connection throws
        // SocketException, which counts as not yet.
        try { client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    });

    public static void Until(Func<bool> condition)
    {
        // The condition is checked before the deadline, so one that already holds returns at once;
        // otherwise the loop gives up with a TimeoutException after 60 s.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("gave up waiting");
            Thread.Sleep(200);
        }
    }

    // Starts a process whose output lines go to onLine, or nowhere.
    public static Process Launch(string program, string folder, string[] arguments, DataReceivedEventHandler? onLine = null)
    {
        var process = new Process { StartInfo = new(program, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true } };
        // A null handler adds nothing, so the output is still read but thrown away.
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.Start();
        // Both streams are read asynchronously, so a child that writes a lot never blocks on a
        // full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static void End(Process process)
    {
        // Kills the whole process tree, including any children the script or program started.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }

    private static string FindStubs(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}

// One run of the built program, as its users start it from a folder holding config.json.
public sealed class App
{
    public readonly Process Process;
    /// <summary>
    /// Appended to from output event threads and read by the test thread, hence the lock around
    /// each use.
    /// </summary>
    private readonly StringBuilder _output = new();

    public App(string work)
    {
        // SIGINT at its default, as in a terminal, even where the tests run with it ignored
        Process = Rig.Launch("env", work, ["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "PrusaDiscordNotify.dll")],
            (_, e) => { lock (_output) _output.AppendLine(e.Data); });
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Matches the text anywhere in everything captured so far.
    /// </summary>
    public void WaitFor(string text) => Rig.Until(() => Output.Contains(text));

    public int Interrupt()
    {
        kill(Process.Id, 2); // SIGINT, as Ctrl+C sends
        return WaitExit();
    }

    public int WaitExit()
    {
        Assert.True(Process.WaitForExit(60000), "no exit");
        // The timed wait can return before all asynchronously read output has arrived; the
        // parameterless wait also waits for that, so Output is complete afterwards.
        Process.WaitForExit();
        return Process.ExitCode;
    }

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
