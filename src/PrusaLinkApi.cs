/*
 * Data classes that System.Text.Json fills from the PrusaLink status and job responses, with
 * JsonPropertyName tying each property to its JSON key. StatusResponse holds optional printer,
 * storage and job sections, and the poller only reads printer and job. PrinterState is read from
 * the state string through the string enum converter set up by the caller.
 */
using System.Text.Json.Serialization;

namespace PrusaDiscordNotify;

public class PrusaLinkApi
{
    // Top-level object: contains "printer" and "job"
    public class StatusResponse
    {
        [JsonPropertyName("printer")]
        public StatusPrinter? printer { get; set; }
        [JsonPropertyName("storage")]
        public StatusStorage? storage { get; set; }
        [JsonPropertyName("job")]
        public StatusJob? job { get; set; }
    }
    /// <summary>
    /// The required properties make deserialization throw if a present storage object lacks any of
    /// them, which fails the whole status parse.
    /// </summary>
    public class StatusStorage
    {
        [JsonPropertyName("path")]
        public required string path { get; set; }
        [JsonPropertyName("name")]
        public required string name { get; set; }
        [JsonPropertyName("read_only")]
        public required bool read_only { get; set; }
    }
    // "printer" section
    public class StatusPrinter
    {
        /// <summary>
        /// Parsed by name, so the numeric values play no part in reading the JSON; a state string
        /// not listed here throws during deserialization.
        /// </summary>
        [JsonPropertyName("state")]
        public PrinterState state { get; set; }

        [JsonPropertyName("axis_z")]
        public double axis_z { get; set; }
        
        [JsonPropertyName("axis_x")]
        public double axis_x { get; set; }
        
        [JsonPropertyName("axis_y")]
        public double axis_y { get; set; }

        [JsonPropertyName("temp_nozzle")]
        public double temp_nozzle { get; set; }

        [JsonPropertyName("target_nozzle")]
        public double target_nozzle { get; set; }

        [JsonPropertyName("temp_bed")]
        public double temp_bed { get; set; }

        [JsonPropertyName("target_bed")]
        public double target_bed { get; set; }

        [JsonPropertyName("flow")]
        public int flow { get; set; }

        [JsonPropertyName("speed")]
        public int speed { get; set; }

        [JsonPropertyName("fan_hotend")]
        public int fan_hotend { get; set; }

        [JsonPropertyName("fan_print")]
        public int fan_print { get; set; }
    }

    // "job" section
    public class StatusJob
    {
        /// <summary>
        /// An int rather than a nullable int, so a missing id reads as 0 and never as null.
        /// </summary>
        [JsonPropertyName("id")]
        public int id { get; set; }

        [JsonPropertyName("progress")]
        public double progress { get; set; }

        /// <summary>
        /// Whole seconds; the poller adds these two values to get a job's total ETA and formats
        /// each one as a TimeSpan in the embed.
        /// </summary>
        [JsonPropertyName("time_remaining")]
        public long time_remaining { get; set; }

        [JsonPropertyName("time_printing")]
        public long time_printing { get; set; }

        [JsonPropertyName("file")]
        public PrintFile? file { get; set; }
    }
    public class PrintFile
    {
        [JsonPropertyName("display_name")]
        public string? display_name { get; set; }
        [JsonPropertyName("m_timestamp")]
        public ulong m_timestamp { get; set; }
    }
    public enum PrinterState
    {
        IDLE = 0,
        BUSY = 1,
        PRINTING = 2,
        PAUSED = 3,
        FINISHED = 4,
        STOPPED = 5,
        ERROR = 6,
        ATTENTION = 7,
        READY = 8
    }
}
