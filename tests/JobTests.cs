using Xunit;

namespace PrusaDiscordNotify.Tests;

// Each job of the program, run as a process against the stand-ins of stubs/.
public class JobTests : IClassFixture<Camera>
{
    private readonly Camera _camera;

    public JobTests(Camera camera) => _camera = camera;

    [Fact]
    public void FirstStart_WritesDefaultConfigAndStops()
    {
        // The folder has no config.json, so the first-start path runs; no Rig owns this run, so
        // the test ends the process and deletes the folder itself.
        var work = Directory.CreateTempSubdirectory("prusa-notify-").FullName;
        var app = new App(work);
        try
        {
            // A non-zero exit is expected: on first start the program writes a default config and
            // stops instead of polling.
            Assert.NotEqual(0, app.WaitExit());
            Assert.Contains("config.json not found", app.Output);
            Assert.Contains("\"printer_name\": \"Prusa Printer\"", File.ReadAllText(Path.Combine(work, "config.json")));
        }
        finally
        {
            Rig.End(app.Process);
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public void PrintIsReported_OnStartProgressStepAndStateChange()
    {
        using var rig = new Rig(_camera.Port);
        rig.Start();

        var post = rig.WaitPost(1);
        Assert.Equal("MK4 is PRINTING", (string?)post["title"]);
        Assert.Equal(15844367, (int)post["color"]!);
        Assert.Contains("**benchy_0.4n_0.2mm_PLA**", (string?)post["description"]);
        Assert.Equal("10%", (string?)post["fields"]![0]!["value"]);
        // The picture saved beside the post must start with FF D8, the JPEG start-of-image marker,
        // so a camera frame was attached.
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(Path.Combine(rig.Posts, "1.jpg"))[..2]);

        // A 5-point rise to 15% gives no post within two polls, while reaching 21% gives post 2.
        rig.Edit("job.json", job => job["progress"] = 15);
        rig.AssertNoPost(2);
        rig.Edit("job.json", job => job["progress"] = 21);
        Assert.Equal("21%", (string?)rig.WaitPost(2)["fields"]![0]!["value"]);

        // BUSY gives no post, but FINISHED does, and without a job in the status the description
        // is empty.
        rig.Edit("status.json", status => status["printer"]!["state"] = "BUSY");
        rig.AssertNoPost(3);
        rig.Edit("status.json", status => { status["printer"]!["state"] = "FINISHED"; status.AsObject().Remove("job"); });
        post = rig.WaitPost(3);
        Assert.Equal("MK4 is FINISHED", (string?)post["title"]);
        Assert.Equal(3066993, (int)post["color"]!);
        Assert.Equal("", (string?)post["description"]);
    }

    [Fact]
    public void CtrlC_StopsCleanlyAndRestartDoesNotRepost()
    {
        using var rig = new Rig(_camera.Port);
        var app = rig.Start();
        rig.WaitPost(1);

        // SIGINT must lead to exit code 0 and the shutdown message, with state.json saved on the
        // way out.
        Assert.Equal(0, app.Interrupt());
        Assert.Contains("Shutdown complete.", app.Output);
        var state = File.ReadAllText(Path.Combine(rig.Dir, "app", "state.json"));
        Assert.Contains("\"LastPrinterState\": 2", state);
        Assert.Contains("\"LastJobId\": 7", state);

        // Run reuses the folder without rewriting config.json, so the saved state is read back and
        // the unchanged job is not posted again.
        rig.Run(Path.Combine(rig.Dir, "app"));
        rig.AssertNoPost(2);
    }

    [Fact]
    public void Language_LabelsFromItsFileElseEnglish()
    {
        using var rig = new Rig(_camera.Port);
        // Both runs share one printer and webhook, so posts 1 and 2 can arrive in either order;
        // they are keyed by the title's first two letters, which are the printer name.
        rig.Start(new() { ["language"] = "es", ["printer_name"] = "es" }, "es");
        rig.Start(new() { ["language"] = "xx", ["printer_name"] = "xx" }, "xx");

        var posts = new[] { rig.WaitPost(1), rig.WaitPost(2) }.ToDictionary(p => ((string)p["title"]!)[..2]);
        Assert.Equal("es está PRINTING", (string?)posts["es"]["title"]);
        Assert.Equal("Progreso", (string?)posts["es"]["fields"]![0]!["name"]);
        Assert.Equal("xx is PRINTING", (string?)posts["xx"]["title"]);
        Assert.Equal("Progress", (string?)posts["xx"]["fields"]![0]!["name"]);
    }

    [Fact]
    public void PrinterNotAnswering_LogsErrorAndKeepsPolling()
    {
        using var rig = new Rig(_camera.Port);
        // A port with nothing listening until StartPrinter binds it further down.
        int absentPort = Rig.FreePort();
        var wrongKey = rig.Start(new() { ["api_key"] = "wrong" }, "wrong-key");
        var noPrinter = rig.Start(new() { ["api_base_url"] = $"http://127.0.0.1:{absentPort}/api/v1/" }, "no-printer");

        wrongKey.WaitFor("[ERROR]");
        noPrinter.WaitFor("[ERROR]");
        rig.AssertNoPost(1);

        // Once a printer answers on that port, the no-printer run posts; the wrong-key run must
        // still post nothing, so no second post comes, and it keeps running instead of exiting.
        rig.StartPrinter(absentPort);
        rig.WaitPost(1);
        rig.AssertNoPost(2);
        Assert.False(wrongKey.Process.HasExited);
    }

    [Fact]
    public void LongPrint_PostsOnTimeWhenIntervalsAreZero()
    {
        using var rig = new Rig(_camera.Port);
        // With both intervals at zero, a second post follows on time even though the job has not
        // changed, and the log shows the buffered trigger chose time.
        var app = rig.Start(new() { ["MinPostInterval"] = 0, ["TimeTrigger"] = 0 });

        rig.WaitPost(2);
        Assert.Contains("Buffered trigger → time", app.Output);
    }
}
