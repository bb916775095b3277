/*
 * Keeps the bot's last printer state, job id, progress and post time in static fields, mirrored in
 * a BotState object that is read from and written to state.json. LoadState fills State from disk.
 * ValidateAndApplyState then compares State with a fresh printer and job status. It either copies
 * the saved values into the static fields, or replaces both the fields and State with the live
 * values and saves them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static PrusaDiscordNotify.PrusaLinkApi;

namespace PrusaDiscordNotify
{
    internal static class PersistentState
    {
        internal static PrinterState? LastPrinterState = null;
        internal static int? LastJobId = null;
        internal static double LastProgress = 0;
        internal static DateTime LastProgressPostTime = DateTime.MinValue;
        internal static BotState State = new BotState();

        private static readonly string StateFile = "state.json";

        /// <summary>
        /// Serialized form of the tracked values. The static fields of the same names are the
        /// working copies, so changes to them reach disk only when State is rebuilt and SaveState
        /// runs.
        /// </summary>
        public class BotState
        {
            public PrinterState? LastPrinterState { get; set; }
            public int? LastJobId { get; set; }
            public double LastProgress { get; set; }
            public DateTime LastProgressPostTime { get; set; }
        }

        internal static void LoadState()
        {
            if (!File.Exists(StateFile))
                return;

            var json = File.ReadAllText(StateFile);
            var options = new JsonSerializerOptions();
            // The string-enum converter lets a PrinterState stored by name be read back; numeric
            // enum values are still accepted by default.
            options.Converters.Add(new JsonStringEnumConverter());

            State = JsonSerializer.Deserialize<BotState>(json, options) ?? new BotState();
        }

        internal static void SaveState()
        {
            File.WriteAllText(
                StateFile,
                JsonSerializer.Serialize(State, new JsonSerializerOptions
                {
                    WriteIndented = true
                })
            );
        }
        internal static bool ValidateAndApplyState(StatusPrinter printer, StatusJob? job)
        {
            // The snapshot is stale when the printer state differs, when a job is present and its
            // id differs from a recorded one, or when the job's progress has gone backwards (saved
            // 40, live 12). With no job, or no saved id, the job checks are skipped.
            bool invalid =
                State.LastPrinterState != printer.state ||
                (job != null && State.LastJobId.HasValue && State.LastJobId != job.id) ||
                (job != null && job.progress < State.LastProgress);

            if (invalid)
            {
                Console.WriteLine("Persisted state mismatch → resetting state");
                
                LastPrinterState = printer.state;
                LastJobId = job?.id;
                LastProgress = job?.progress ?? 0;
                // MinValue clears any recorded last post time for the new snapshot.
                LastProgressPostTime = DateTime.MinValue;

                State = new BotState
                {
                    LastPrinterState = LastPrinterState,
                    LastJobId = LastJobId,
                    LastProgress = LastProgress,
                    LastProgressPostTime = LastProgressPostTime
                };

                SaveState();
                return invalid; // State was invalid, reset
            }
            
            // The snapshot is valid, so it is copied into the working fields without a save, since
            // nothing on disk changes.
            LastPrinterState = State.LastPrinterState;
            LastJobId = State.LastJobId;
            LastProgress = State.LastProgress;
            LastProgressPostTime = State.LastProgressPostTime;
            return invalid; // State was valid, no reset needed
        }
    }
}
