using System;
using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>The answer of <c>check_license_v2</c>: whether this account may use the Revit Extension.</summary>
    public sealed class LicenseStatus
    {
        public bool Valid { get; set; }
        /// <summary>Why the license is not valid (server's words), or null.</summary>
        public string Reason { get; set; }
        /// <summary>When the answer arrived; the cache in <see cref="AccountService"/> ages from it.</summary>
        public DateTime CheckedAtUtc { get; set; }

        /// <summary>One line for the status dialog.</summary>
        public string Describe()
        {
            if (Valid) return "ใช้งานได้";
            return "ไม่มีสิทธิ์ใช้งาน" + (Reason != null ? " (" + Reason + ")" : "");
        }

        /// <summary>Reads <c>valid</c> (JSON true only) and <c>reason</c>. A null answer is not valid.</summary>
        public static LicenseStatus FromJson(IDictionary<string, object> d)
        {
            object valid = null;
            d?.TryGetValue("valid", out valid);
            return new LicenseStatus
            {
                Valid = valid is bool b && b,
                Reason = MiniJson.GetString(d, "reason"),
                CheckedAtUtc = DateTime.UtcNow
            };
        }
    }
}
