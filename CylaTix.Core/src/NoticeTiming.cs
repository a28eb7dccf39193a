using System;

namespace CylaTix.Core
{
    /// <summary>
    /// How long a message notice should stay up, scaled to its length: a short
    /// "Copied to clipboard" vanishes quickly, longer text gets time to be
    /// read. Pure, for unit tests.
    /// </summary>
    public static class NoticeTiming
    {
        /// <summary>Seconds to show <paramref name="text"/> as a notice:
        /// 2s plus ~77ms/char, on a 3.5s floor, capped at 10s.</summary>
        public static double SecondsFor(string text)
            => Math.Min(10.0, Math.Max(3.5, 2.0 + text.Length / 13.0));
    }
}
