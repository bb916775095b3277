/*
 * Maps either a color name or a printer state to one of a fixed set of integer color values held
 * in private static properties. Both lookups fall back to the gray value for anything they don't
 * match, so a caller always gets a color back.
 */
using static PrusaDiscordNotify.PrusaLinkApi;

namespace PrusaDiscordNotify
{
    internal class Colors
    {
        private static int blue { get; set; } = 3447003;
        private static int red { get; set; } = 15158332;
        private static int green { get; set; } = 3066993;
        private static int yellow { get; set; } = 15844367;
        private static int ember { get; set; } = 15105570;
        private static int gray { get; set; } = 9807270;
        private static int lightblue { get; set; } = 6139362;
        private static int lightgreen { get; set; } = 5822093;
        private static int magenta { get; set; } = 10181046;

        /// <summary>
        /// Matching is exact and case-sensitive, so "Blue" falls to the default arm and returns
        /// gray. There is no "gray" arm; the default covers that name too.
        /// </summary>
        internal static int GetColor(string color)
        {
            return color switch
            {
                "blue" => blue,
                "red" => red,
                "green" => green,
                "yellow" => yellow,
                "ember" => ember,
                "lightblue" => lightblue,
                "lightgreen" => lightgreen,
                "magenta" => magenta,
                _ => gray,
            };
        }
        /// <summary>
        /// A null state, or any value not listed, returns gray. Several states share a color: IDLE
        /// and PAUSED both give blue, and BUSY gives the same gray as the fallback.
        /// </summary>
        internal static int GetColorByState(PrinterState? printerState)
        {
            return printerState switch
            {
                PrinterState.IDLE => blue,
                PrinterState.BUSY => gray,
                PrinterState.PRINTING => yellow,
                PrinterState.PAUSED => blue,
                PrinterState.FINISHED => green,
                PrinterState.STOPPED => magenta,
                PrinterState.ERROR => red,
                PrinterState.ATTENTION => ember,
                PrinterState.READY => lightblue,
                _ => gray,
            };
        }
    }
}
