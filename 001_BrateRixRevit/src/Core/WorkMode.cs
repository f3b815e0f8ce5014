/*
 * Defines the two fixed work modes, each pairing a key with a label, a BOQ catalog and a price
 * source. The chosen mode's key is persisted in a text file. Current rereads that file on every
 * access and falls back to Project when it is missing, unreadable or holds an unknown key.
 * SetCurrent writes the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// The item set + price source a user is currently working in.
    /// </summary>
    public sealed class WorkMode
    {
        public static readonly WorkMode Project =
            new WorkMode("PROJECT", "งานในโครงการ (Project BOQ)", "PROJECT", "CONTRACT");
        public static readonly WorkMode General =
            new WorkMode("GENERAL", "งานทั่วไป/นอกโครงการ (ราคากลาง)", "GENERAL", "GENERAL");

        public static readonly IReadOnlyList<WorkMode> All = new[] { Project, General };
        public static WorkMode Default => Project;

        public string Key { get; }
        public string Label { get; }
        /// <summary>Which <c>boq_item</c> catalog these items live under.</summary>
        public string Catalog { get; }
        /// <summary>Which price source this mode reports against (CONTRACT / GENERAL).</summary>
        public string PriceSource { get; }

        private WorkMode(string key, string label, string catalog, string priceSource)
        {
            Key = key; Label = label; Catalog = catalog; PriceSource = priceSource;
        }

        public static WorkMode FromKey(string key)
        {
            // Trimmed and uppercased, so " general\n" maps to General; null or unknown keys return
            // null.
            var k = (key ?? "").Trim().ToUpperInvariant();
            foreach (var m in All) if (m.Key == k) return m;
            return null;
        }

        public static WorkMode Current
        {
            get
            {
                try
                {
                    if (File.Exists(AppPaths.WorkModeFile))
                        return FromKey(File.ReadAllText(AppPaths.WorkModeFile, Encoding.UTF8)) ?? Default;
                }
                catch { /* ignore */ }
                return Default;
            }
        }

        public static void SetCurrent(WorkMode mode)
        {
            if (mode == null) throw new ArgumentNullException(nameof(mode));
            AppPaths.EnsureRoot();
            // Written as UTF-8 without a byte order mark, so the file holds exactly the key text.
            File.WriteAllText(AppPaths.WorkModeFile, mode.Key, new UTF8Encoding(false));
        }
    }
}
