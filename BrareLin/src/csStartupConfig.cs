using System;
using System.Linq;
using System.Windows.Forms;
using TorriTra;
using BrareLin.Logic.Handlers;

namespace BrareLin
{
    class csStartupConfig
    {
        // Returns The Version row whose Plugin key matches "BrareLin" and
        // whose Number (a date string) is newer than `installedVersion` (a date or
        // a "vYY.MM.DD.HHmm" stamp persisted locally). Newest available wins.
        internal static TorriTra.Version getAvailablePluginUpdate(string installedVersion)
        {
            bool ignored;
            // Discards checkOk, so callers of this overload cannot tell a failed check from "no
            // update".
            return getAvailablePluginUpdate(installedVersion, out ignored);
        }

        // Same, plus checkOk=false when the check itself could not run (DB
        // unreachable / query failed) so the UI can say "check failed" instead of
        // silently reporting "no update available" indistinguishably.
        internal static TorriTra.Version getAvailablePluginUpdate(string installedVersion, out bool checkOk)
        {
            checkOk = true;
            // Cleared on each run so a stale error from an earlier check is not reported.
            LastUpdateCheckError = null;
            try
            {
                // An unparseable installed version becomes MinValue, so any server row with a
                // parseable Number counts as newer.
                DateTime installed = parsePluginDate(installedVersion);
                // Plugin values are trimmed and compared case-insensitively against this key.
                string key = csAppConfig.PluginKey.Trim();
                using (TorriTra.generalEntities gEntities = new TorriTra.generalEntities())
                {
                    // Pull just the candidate columns (Data skipped — it can be
                    // megabytes) and resolve "the greatest version" in memory.
                    var best = gEntities.Version
                        .Select(v => new
                        {
                            v.ID,
                            v.Plugin,
                            v.Number,
                            v.Info
                        })
                        .ToList()
                        .Where(v => string.Equals((v.Plugin ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        .Select(v => new { Row = v, Date = parsePluginDate(v.Number) })
                        .Where(x => x.Date > installed)
                        .OrderByDescending(x => x.Date)
                        .Select(x => x.Row)
                        .FirstOrDefault();

                    if (best == null) return null;
                    // Returns a detached copy without Data; getPluginUpdateData fetches the
                    // payload by ID.
                    return new TorriTra.Version
                    {
                        ID = best.ID,
                        Plugin = best.Plugin,
                        Number = best.Number,
                        Info = best.Info
                    };
                }
            }
            catch (Exception ex)
            {
                LastUpdateCheckError = ex.GetBaseException().Message;
                csLogger.debug("[UpdateCheck] failed: " + ex);
                checkOk = false;
                return null;
            }
        }

        // Human-readable failure reason of the last update check (for the UI).
        internal static string LastUpdateCheckError { get; private set; }
        internal static byte[] getPluginUpdateData(int versionId)
        {
            using (TorriTra.generalEntities gEntities = new TorriTra.generalEntities())
            {
                // Long timeout because Data can be large. Returns null when no row has that ID.
                gEntities.Database.CommandTimeout = 300;
                return gEntities.Version
                    .Where(v => v.ID == versionId)
                    .Select(v => v.Data)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Accepts an optional leading "v", a 2- or 4-digit year, a 1- or 2-digit month and day,
        /// and an optional ".HHmm" time. Anything else becomes MinValue, which never counts as
        /// newer.
        /// </summary>
        private static DateTime parsePluginDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return DateTime.MinValue;
            string[] formats = new[]
            {
                "yyyy.MM.dd.HHmm", "yyyy.M.d.HHmm", "yyyy.M.dd.HHmm", "yyyy.MM.d.HHmm",
                "yy.MM.dd.HHmm", "yy.M.d.HHmm", "yy.M.dd.HHmm", "yy.MM.d.HHmm",
                "yyyy.MM.dd", "yyyy.M.d", "yyyy.M.dd", "yyyy.MM.d",
                "yy.MM.dd", "yy.M.d", "yy.M.dd", "yy.MM.d",
            };
            var trimmed = raw.Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(1).Trim();
            if (DateTime.TryParseExact(trimmed, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d;
            return DateTime.MinValue;
        }
    }
}
