/*
 * Shares values between plugins through process-wide AppDomain data slots, and packs DPS stats
 * into a tab-separated string that TryParseDps reads back.
 */
using System;
using System.Globalization;

namespace MycopunkShared
{
    public static class ModChannels
    {
        public const string DpsStatsKey = "MycopunkShared.DpsChecker.Stats.v1";

        public static void Publish(string key, object value)
        {
            try
            {
                // Any failure is swallowed, so publishing never throws.
                AppDomain.CurrentDomain.SetData(key, value);
            }
            catch
            {
            }
        }

        public static T Get<T>(string key) where T : class
        {
            try
            {
                // Yields null when the key is unset, holds another type, or the read throws.
                return AppDomain.CurrentDomain.GetData(key) as T;
            }
            catch
            {
                return null;
            }
        }

        public static string FormatDps(float max, int kills, bool estimated)
        {
            // Round-trip, invariant formatting keeps the float exact across locales: (12.5, 3,
            // true) gives "12.5\t3\t1".
            return max.ToString("R", CultureInfo.InvariantCulture) + "\t" + kills.ToString(CultureInfo.InvariantCulture) + "\t" + (estimated ? "1" : "0");
        }

        public static bool TryParseDps(string text, out float max, out int kills, out bool estimated)
        {
            max = 0f;
            kills = 0;
            estimated = false;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] fields = text.Split('\t');
            if (fields.Length < 3)
            {
                return false;
            }
            // Extra fields are ignored, and any flag other than "1" is false; the flag is set even
            // if the numbers then fail to parse.
            estimated = fields[2] == "1";
            return float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out max) &&
                   int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out kills);
        }
    }
}
