// Stand-in for the Xabe.FFmpeg package (not served by the package registry here):
// only the members that PrusaDiscordNotify calls. Start() runs the ffmpeg program from PATH.
using System.Diagnostics;

namespace Xabe.FFmpeg;

/// <summary>
/// Gathers ffmpeg arguments in two lists; Start runs ffmpeg with -y, both lists and the quoted
/// output, throwing with stderr on a non-zero exit.
/// </summary>
public enum ParameterPosition { PreInput, PostInput }

public static class FFmpeg
{
    public static class Conversions
    {
        public static Conversion New() => new();
    }
}

public class Conversion
{
    private readonly List<string> _preInput = new();
    private readonly List<string> _postInput = new();
    private string _output = "";

    public Conversion AddParameter(string parameter, ParameterPosition position = ParameterPosition.PostInput)
    {
        (position == ParameterPosition.PreInput ? _preInput : _postInput).Add(parameter);
        return this;
    }

    public Conversion SetOutput(string output)
    {
        _output = output;
        return this;
    }

    public async Task Start()
    {
        var arguments = string.Join(" ", ["-y", .. _preInput, .. _postInput, $"\"{_output}\""]);
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", arguments) { RedirectStandardError = true })!;
        string error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new Exception($"ffmpeg exited with code {process.ExitCode}: {error}");
    }
}
