/*
 * Polls a PrusaLink printer every five seconds and posts a camera snapshot with a status embed to
 * a Discord webhook when something worth reporting happens. Main loads the config, language and
 * saved state, builds an authenticated HttpClient and repeatedly calls PollPrinterAsync until
 * cancellation. Each poll reads the status and job JSON and decides whether to post, based on a
 * state change, a new job, a progress jump or elapsed time. A post grabs one RTSP frame through
 * FFmpeg, sends it in a multipart request, and then writes the tracking fields back to
 * PersistentState.State and saves them. The static Printer and Job fields carry the latest poll's
 * data into SendToDiscord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xabe.FFmpeg;

namespace PrusaDiscordNotify
{
    internal static class PrusaDiscordNotify
    {
        //===========================================
        //  CONFIGURATION
        //===========================================

        private static HttpClient client = null!;
        /// <summary>
        /// Set once in Main before the loop starts, and read by every poll and post.
        /// </summary>
        private static Config _config = null!;

        /// <summary>
        /// Latest parsed printer and job data, overwritten on each poll and read by SendToDiscord
        /// to build the embed.
        /// </summary>
        public static PrusaLinkApi.StatusPrinter? Printer;
        public static PrusaLinkApi.StatusJob? Job;
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static readonly double ProgressStepDefault = 10.0;

        //===========================================
        //  MAIN
        //===========================================

        private static async Task Main(string[] args)
        {
            // A single token shared by both shutdown handlers, the poll and the delay, so that any
            // shutdown signal stops the loop.
            var cts = new CancellationTokenSource();

            // Catch Ctrl+C (graceful)
            Console.CancelKeyPress += (sender, e) =>
            {
                Console.WriteLine("Shutdown requested...");
                // Keeps the process alive, so the loop ends through the token and the finally
                // block still logs shutdown.
                e.Cancel = true; // Prevent immediate termination
                cts.Cancel();//Cancel our task 
            };

            // Also catch termination (kill, docker stop, etc.)
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                Console.WriteLine("Process exit requested...");
                cts.Cancel();
            };
            _config = Config.ConfigLoader();
            I18n.Load(_config.language.ToLower()); // "es", "en", etc.

            // Copies the saved values into the in-memory fields used for comparisons; they are
            // written back only after a successful post.
            PersistentState.LoadState();
            PersistentState.LastPrinterState = PersistentState.State.LastPrinterState;
            PersistentState.LastJobId = PersistentState.State.LastJobId;
            PersistentState.LastProgress = PersistentState.State.LastProgress;
            PersistentState.LastProgressPostTime = PersistentState.State.LastProgressPostTime;

            // Every PrusaLink request goes through this client with the configured API key as
            // credentials; the relative paths "status" and "job" resolve against the base URL.
            client = new HttpClient(new HttpClientHandler
            {
                Credentials = new System.Net.NetworkCredential("maker", _config.api_key),
                PreAuthenticate = false,
                UseCookies = true
            })
            {
                BaseAddress = new Uri(_config.api_base_url),
                Timeout = TimeSpan.FromSeconds(10)
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");

            try
            {
                // A failed poll is logged and the loop continues; only cancellation ends it,
                // either here or when Task.Delay throws on the token.
                while (!cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        await PollPrinterAsync(cts.Token);

                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { Console.WriteLine("[ERROR] " + ex.Message); }

                    // Wait 5 seconds, but abort instantly if Ctrl+C arrives
                    await Task.Delay(PollInterval, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                Console.WriteLine("Shutdown complete.");
            }
        }

        //===========================================
        //  POLL PRINTER
        //===========================================

        private static async Task PollPrinterAsync(CancellationToken ct)
        {
            // Stops before any HTTP work when shutdown has already been requested.
            ct.ThrowIfCancellationRequested();

            // The string enum converter maps the printer's textual state onto PrinterState;
            // case-insensitive names let the JSON casing differ from the properties.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };

            // GetData returns "ERROR" on a failure, which fails deserialization; Main's loop
            // catches and logs that, and the poll is skipped.
            string json = await GetData("status", ct);

            var status = JsonSerializer.Deserialize<PrusaLinkApi.StatusResponse>(
                json, options);

            if (status?.printer != null)
            {
                Printer = status.printer;

                // Skips the poll entirely without recording the state, so when the printer leaves
                // BUSY or ATTENTION the change from the earlier state is still detected.
                if (Printer.state is PrusaLinkApi.PrinterState.BUSY or PrusaLinkApi.PrinterState.ATTENTION)
                {
                    return;
                }
                // The job endpoint is only queried when the status reports a job; otherwise Job is
                // cleared, so the embed shows idle layout.
                if (status.job != null)
                {
                    string jobJson = await GetData("job", ct);
                    Job = JsonSerializer.Deserialize<PrusaLinkApi.StatusJob>(jobJson, options);
                }
                else
                {
                    Job = null;
                }

                // The result seeds the trigger flag; the checks below can only set it to true.
                bool shouldSnapshot = PersistentState.ValidateAndApplyState(Printer, Job);

                TimeSpan minInterval = TimeSpan.FromMinutes(_config.MinPostInterval);
                TimeSpan timeTrigger = TimeSpan.FromMinutes(_config.TimeTrigger);
                // A zero or negative configured step falls back to 10 percentage points.
                double progressStep = _config.ProgressStep > 0 ? _config.ProgressStep : ProgressStepDefault;
                DateTime now = DateTime.UtcNow;

                // Any state change forces a post, for example PRINTING to FINISHED.
                if (PersistentState.LastPrinterState != Printer.state)
                {
                    Console.WriteLine($"State changed: {PersistentState.LastPrinterState} → {Printer.state}");
                    shouldSnapshot = true;
                    PersistentState.LastPrinterState = Printer.state;
                }

                if (Printer.state is PrusaLinkApi.PrinterState.PRINTING
                                  or PrusaLinkApi.PrinterState.PAUSED)
                {
                    if (Job?.id != null)
                    {
                        // A new job id resets the progress baseline and timer, so the first
                        // progress post is measured from the job's start.
                        if (PersistentState.LastJobId != Job.id)
                        {
                            Console.WriteLine("New job detected");
                            shouldSnapshot = true;
                            PersistentState.LastJobId = Job.id;
                            PersistentState.LastProgress = Job.progress;
                            PersistentState.LastProgressPostTime = now;
                        }
                        else
                        {
                            // SHORT-PRINT CHECK: total ETA < 2× MinPostInterval
                            long totalEtaSeconds = Job.time_printing + Job.time_remaining;
                            // With MinPostInterval 10, a job of 900 s total (15 min) is below 20
                            // min and counts as short; a zero total ETA never counts as short.
                            bool isShortPrint = totalEtaSeconds > 0 &&
                                                TimeSpan.FromSeconds(totalEtaSeconds) < minInterval * 2;

                            // The 0.01 margin absorbs floating-point rounding: with last 30 and
                            // step 10, a progress of 39.995 still triggers.
                            bool progressJump = Job.progress >= PersistentState.LastProgress + progressStep - 0.01;

                            // Short prints ignore the minimum gap and time trigger, so each
                            // progress step posts immediately.
                            if (isShortPrint)
                            {
                                // Only progress matters on very short jobs
                                if (progressJump)
                                {
                                    Console.WriteLine("Short print → progress trigger only");
                                    shouldSnapshot = true;
                                    PersistentState.LastProgress = Job.progress;
                                    PersistentState.LastProgressPostTime = now;
                                }
                            }
                            else
                            {
                                // Normal long print: use both, but require min gap
                                bool minIntervalPassed = (now - PersistentState.LastProgressPostTime) >= minInterval;
                                // With MinPostInterval 5 and TimeTrigger 30, a progress jump posts
                                // after 5 minutes, and with no jump a post still goes out after 30
                                // minutes.
                                bool allowBypass = (now - PersistentState.LastProgressPostTime) >= timeTrigger;

                                if (minIntervalPassed && (progressJump || allowBypass))
                                {
                                    Console.WriteLine($"Buffered trigger → {(progressJump ? "progress" : "time")}");
                                    shouldSnapshot = true;
                                    PersistentState.LastProgress = Job.progress;
                                    PersistentState.LastProgressPostTime = now;
                                }
                            }
                        }
                    }
                }

                // The state is saved only after the Discord post returns; if sending throws, the
                // in-memory fields are already updated but the saved file keeps the old values.
                if (shouldSnapshot)
                {
                    byte[] jpeg = await GetSnapshotAsync(_config.rtspUrl);
                    await SendToDiscord(jpeg);
                    //update and save
                    PersistentState.State.LastPrinterState = PersistentState.LastPrinterState;
                    PersistentState.State.LastJobId = PersistentState.LastJobId;
                    PersistentState.State.LastProgress = PersistentState.LastProgress;
                    PersistentState.State.LastProgressPostTime = PersistentState.LastProgressPostTime;
                    PersistentState.SaveState();
                }
            }
        }

        /// <summary>
        /// Swallows every exception and returns the literal "ERROR", so callers see bad JSON
        /// instead of an exception; the response status code is not checked.
        /// </summary>
        private static async Task<string> GetData(string request, CancellationToken ct)
        {
            try
            {
                HttpResponseMessage r = await client.GetAsync(request, ct);
                return await r.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return "ERROR";
            }

        }

        /// <summary>
        /// Writes one frame to the configured output path and reads it back; that same file name is
        /// later used as the attachment name.
        /// </summary>
        private static async Task<byte[]> GetSnapshotAsync(string rtspUrl)
        {

            // TCP transport is set before the input, and embedded double quotes in the URL are
            // backslash-escaped so the URL stays a single argument.
            await FFmpeg.Conversions.New()
                .AddParameter("-rtsp_transport tcp", ParameterPosition.PreInput)
                .AddParameter($"-i \"{rtspUrl.Replace("\"", "\\\"")}\"", ParameterPosition.PreInput)
                .AddParameter("-frames:v 1")    // 1 frame only
                .AddParameter("-q:v 2")         // high JPEG quality
                .SetOutput(_config.output)
                .Start();

            byte[] jpeg = await File.ReadAllBytesAsync(_config.output);
            if (_config.delete) File.Delete(_config.output);
            return jpeg;
        }

        /// <summary>
        /// Builds an embed from the static Printer and Job fields and sends it with the JPEG as one
        /// multipart webhook request; a non-success response throws into Main's loop.
        /// </summary>
        private static async Task SendToDiscord(byte[] jpegBytes)
        {
            using var http = new HttpClient();

            // Build a multipart form
            using var form = new MultipartFormDataContent();

            var bottomMessages = new List<object>();
            string descriptionString = "";

            // Since id is an int, this holds whenever Job is non-null; the .bgcode and .gcode
            // extensions are stripped from the shown file name.
            if (Job?.id != null)
            {
                descriptionString = descriptionString + $"\n{I18n.T(I18n.LKey.PrintingFile)}:\n" + $"**{Job.file.display_name.Replace(".bgcode","").Replace(".gcode","")}**";
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.Progress) ?? "", value = $"{Job?.progress ?? 0}%", inline = true });
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.EstimatedTime) ?? "", value = $"{TimeSpan.FromSeconds(Job.time_remaining):g}", inline = true });
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.RunningTime) ?? "", value = $"{TimeSpan.FromSeconds(Job.time_printing):g}", inline = true });
            }

            bottomMessages.Add(new { name = I18n.T(I18n.LKey.NozzleTemp) ?? "", value = $"{Printer?.temp_nozzle ?? 0}/{Printer?.target_nozzle ?? 0}°C", inline = true });
            bottomMessages.Add(new { name = I18n.T(I18n.LKey.BedTemp) ?? "", value = $"{Printer?.temp_bed ?? 0}/{Printer?.target_bed ?? 0}°C", inline = true });

            // Zero-width-space fields act as blank cells, so each group of inline fields fills a
            // row of three: with a job, Z plus two blanks; without one, X, Y and Z.
            bottomMessages.Add(new { name = "\u200B", value = "\u200B", inline = true });

            if (Job?.id != null)
            {
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.ZAxis) ?? "", value = $"{Printer?.axis_z ?? 0}mm", inline = true });
                bottomMessages.Add(new { name = "\u200B", value = "\u200B", inline = true });
                bottomMessages.Add(new { name = "\u200B", value = "\u200B", inline = true });
            }
            else
            {
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.XAxis) ?? "", value = $"{Printer?.axis_x ?? 0}mm", inline = true });
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.YAxis) ?? "", value = $"{Printer?.axis_y ?? 0}mm", inline = true });
                bottomMessages.Add(new { name = I18n.T(I18n.LKey.ZAxis) ?? "", value = $"{Printer?.axis_z ?? 0}mm", inline = true });
            }
            bottomMessages.Add(new { name = I18n.T(I18n.LKey.PrintFan) ?? "", value = $"{Printer?.fan_print ?? 0}RPM", inline = true });
            bottomMessages.Add(new { name = I18n.T(I18n.LKey.HotendFan) ?? "", value = $"{Printer?.fan_hotend ?? 0}RPM", inline = true });

            bottomMessages.Add(new { name = "\u200B", value = "\u200B", inline = true });

            int color = Colors.GetColorByState(Printer?.state);

            // Embed
            var embed = new
            {
                embeds = new[]
                {
                    new
                    {
                        title = $"{_config.printer_name} {I18n.T(I18n.LKey.PrinterIs)} {Printer?.state}",
                        description = descriptionString,
                        color,
                        image = new { url = $"attachment://{_config.output}" },
                        footer = new { text = $"{DateTime.Now:dd.MM.yyyy HH:mm}h - Dormetix" },
                        fields = bottomMessages.ToArray()
                    }
                }
            };

            // Send embed JSON as the "payload_json" field (Discord expects this key)
            string embedJson = JsonSerializer.Serialize(embed);
            // The embed JSON travels as a form part named payload_json next to the file part.
            form.Add(new StringContent(embedJson, Encoding.UTF8, "application/json"), "payload_json");

            // Attach the JPEG frame
            var fileContent = new ByteArrayContent(jpegBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(fileContent, "files[0]", _config.output);

            // Send POST
            HttpResponseMessage response = await http.PostAsync(_config.DC_Webhook, form);

            // Optional error check
            if (!response.IsSuccessStatusCode)
            {
                // The error body is put into the exception message, which Main's loop then logs.
                string err = await response.Content.ReadAsStringAsync();
                throw new Exception($"Discord error {response.StatusCode}: {err}");
            }
        }

    }
}
