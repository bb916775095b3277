/*
 * Holds the notifier's settings as JSON-serializable properties whose initializers double as
 * defaults, and loads them from config.json in the working directory. On first run the loader
 * writes a default file and then throws, so the program stops until the file is edited.
 */
using System.Text.Json;

namespace PrusaDiscordNotify;

public class Config
{
    public string printer_name { get; set; } = "Prusa Printer";
    public string language { get; set; } = "en";
    public string api_base_url { get; set; } = "http://YOUR_PRINTER_IP/api/v1/";

    public string api_key { get; set; } = "PrusaLinkPassword";

    public string DC_Webhook { get; set; } = "DiscordWebhoolURL";

    public string rtspUrl { get; set; } = "rtsp://YOUR_BUDDYCAM_IP/live";

    public string output { get; set; } = "snapshot.jpg";

    public bool delete { get; set; } = true;

    public int MinPostInterval { get; set; } = 15;

    public int TimeTrigger { get; set; } = 5;

    public double ProgressStep { get; set; } = 10;


    /// <summary>
    /// Property names must match the JSON keys exactly, because no naming policy or
    /// case-insensitive option is passed. Keys missing from the file keep their initializer
    /// defaults. A file that deserializes to null, such as the literal null, throws instead of
    /// returning.
    /// </summary>
    internal static Config ConfigLoader()
    {
        string configPath = "config.json";

        if (!File.Exists(configPath))
        {
            File.WriteAllText(configPath, JsonSerializer.Serialize(new Config(),
                new JsonSerializerOptions { WriteIndented = true }));
            throw new Exception("config.json not found (created default)\nPlease edit.");
        }

        var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath));

        return config ?? throw new Exception("Failed to load config.json");
    }
}
