/*
 * Looks up UI strings by enum key from per-language JSON files in a lang folder beside the
 * executable, with English as the fallback. Load must run before T, or every lookup returns the
 * key's own name.
 */
using System.Text.Json;

namespace PrusaDiscordNotify;

internal static class I18n
{
    public enum LKey
    {
        PrinterIs,
        PrintingFile,
        Progress,
        EstimatedTime,
        RunningTime,
        NozzleTemp,
        BedTemp,
        XAxis,
        YAxis,
        ZAxis,
        PrintFan,
        HotendFan
    }

    private static Dictionary<LKey, string> _strings = new();
    private static Dictionary<LKey, string> _fallback = new();

    public static void Load(string lang)
    {
        _fallback = LoadFile("en");
        _strings  = LoadFile(lang);
    }

    /// <summary>
    /// A missing file gives an empty dictionary rather than an error. JSON keys that don't parse as
    /// an LKey are dropped. Enum.TryParse here is case-sensitive and also accepts numeric strings,
    /// so a key of "2" maps to Progress.
    /// </summary>
    private static Dictionary<LKey, string> LoadFile(string lang)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "lang",lang.ToLower()+".json");
        if (!File.Exists(path))
            return new();

        var json = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;

        var dict = new Dictionary<LKey, string>();
        foreach (var kv in json)
        {
            if (Enum.TryParse<LKey>(kv.Key, out var key))
                dict[key] = kv.Value;
        }

        return dict;
    }

    /// <summary>
    /// Tries the chosen language first, then English, then returns the enum name itself, for
    /// example "NozzleTemp" when neither file defines it.
    /// </summary>
    public static string T(LKey key)
    {
        if (_strings.TryGetValue(key, out var v))
            return v;

        if (_fallback.TryGetValue(key, out v))
            return v;

        return key.ToString();
    }
}
