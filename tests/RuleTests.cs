/*
 * Calls the program's PersistentState and I18n rules directly, in this process. Before each test,
 * state.json is deleted from the current folder and the saved state is set to job 7 printing at
 * 40% with a fixed post time; the file is deleted again afterwards. A different printer state or
 * job, or lower progress, must reset the post time and save. Matching values must keep the loaded
 * state and write nothing. Labels must fall back from the loaded language to English, then to the
 * key's number.
 */
using Xunit;
using static PrusaDiscordNotify.PrusaLinkApi;

namespace PrusaDiscordNotify.Tests;

// The rules that the program's posts rest on, called in this process.
public class RuleTests : IDisposable
{
    /// <summary>
    /// Kept apart from DateTime.MinValue, the reset value, so the tests can tell a kept state from
    /// a reset one.
    /// </summary>
    private static readonly DateTime PostTime = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    public RuleTests()
    {
        File.Delete("state.json"); // written to the current folder, as by the program
        PersistentState.State = new PersistentState.BotState
        {
            LastPrinterState = PrinterState.PRINTING, LastJobId = 7, LastProgress = 40, LastProgressPostTime = PostTime
        };
    }

    public void Dispose() => File.Delete("state.json");

    [Theory]
    [InlineData(PrinterState.PAUSED, 7, 40)]   // another printer state
    [InlineData(PrinterState.PRINTING, 8, 40)] // another job
    [InlineData(PrinterState.PRINTING, 7, 30)] // progress went back
    public void ValidateAndApplyState_ResetsAndSavesOnMismatch(PrinterState state, int jobId, double progress)
    {
        // True means a mismatch: the state is replaced by the printer's values.
        Assert.True(PersistentState.ValidateAndApplyState(new StatusPrinter { state = state }, new StatusJob { id = jobId, progress = progress }));

        Assert.Equal((state, jobId, progress, DateTime.MinValue),
            (PersistentState.LastPrinterState, PersistentState.LastJobId, PersistentState.LastProgress, PersistentState.LastProgressPostTime));
        Assert.Contains($"\"LastJobId\": {jobId}", File.ReadAllText("state.json"));
    }

    [Fact]
    public void ValidateAndApplyState_AppliesSavedStateWhenItHolds()
    {
        Assert.False(PersistentState.ValidateAndApplyState(new StatusPrinter { state = PrinterState.PRINTING }, new StatusJob { id = 7, progress = 45 }));

        Assert.Equal((PrinterState.PRINTING, 7, 40.0, PostTime),
            (PersistentState.LastPrinterState, PersistentState.LastJobId, PersistentState.LastProgress, PersistentState.LastProgressPostTime));
        // State that still holds leaves nothing to save.
        Assert.False(File.Exists("state.json"));
    }

    [Fact]
    public void T_FallsBackToEnglishThenToTheKeyName()
    {
        var partial = Path.Combine(AppContext.BaseDirectory, "lang", "zz.json");
        // A language file with only one label, in the test binary's lang folder and removed in
        // finally.
        File.WriteAllText(partial, """{ "Progress": "Fortschritt" }""");
        try
        {
            I18n.Load("zz");
            Assert.Equal("Fortschritt", I18n.T(I18n.LKey.Progress));
            Assert.Equal("Nozzle", I18n.T(I18n.LKey.NozzleTemp));
            // 99 is not a defined LKey, so the lookup falls through to its number.
            Assert.Equal("99", I18n.T((I18n.LKey)99));
        }
        finally { File.Delete(partial); }
    }
}
