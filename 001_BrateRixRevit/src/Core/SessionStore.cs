/*
 * Keeps a sign-in session across runs. The server URL, email and refresh token are serialized as
 * JSON, encrypted with Windows DPAPI for the current user, and written to AppPaths.SessionFile.
 * Load reverses those steps and returns null for a missing file, a failed decrypt, bad JSON or an
 * empty refresh token. Protect and Unprotect are replaceable delegates that default to Dpapi,
 * which calls crypt32 through P/Invoke and copies the result into a managed array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Persists ONLY the refresh token (and email for display), DPAPI-encrypted at
    /// <see cref="AppPaths.SessionFile"/>. The access token is never written to disk.
    /// Failure to read -> no session, not an exception.
    /// </summary>
    public static class SessionStore
    {
        public sealed class Saved
        {
            public string SupabaseUrl;
            public string Email;
            public string RefreshToken;
        }

        // Seams for tests.
        public static Func<byte[], byte[]> Protect = Dpapi.Protect;
        /// <summary>
        /// A file must be read back with the same delegate pair that wrote it, since Load feeds the
        /// raw file bytes straight to Unprotect.
        /// </summary>
        public static Func<byte[], byte[]> Unprotect = Dpapi.Unprotect;

        /// <summary>
        /// Overwrites any existing file and stores null fields as empty strings, so an empty token
        /// makes the later Load return null. Write and encryption errors are not caught here.
        /// </summary>
        public static void Save(string supabaseUrl, SupabaseSession session)
        {
            AppPaths.EnsureRoot();
            string json = MiniJson.Serialize(new Dictionary<string, object>
            {
                ["supabaseUrl"] = supabaseUrl ?? "",
                ["email"] = session.Email ?? "",
                ["refreshToken"] = session.RefreshToken ?? ""
            });
            File.WriteAllBytes(AppPaths.SessionFile, Protect(Encoding.UTF8.GetBytes(json)));
        }

        public static Saved Load()
        {
            try
            {
                if (!File.Exists(AppPaths.SessionFile)) return null;
                // Decryption runs before parsing, so a file from another Windows user fails at
                // this point and ends as null through the catch.
                var bytes = Unprotect(File.ReadAllBytes(AppPaths.SessionFile));
                var dict = MiniJson.Parse(Encoding.UTF8.GetString(bytes)) as IDictionary<string, object>;
                var saved = new Saved
                {
                    SupabaseUrl = MiniJson.GetString(dict, "supabaseUrl", ""),
                    Email = MiniJson.GetString(dict, "email", ""),
                    RefreshToken = MiniJson.GetString(dict, "refreshToken", "")
                };
                // A saved session with no refresh token cannot be renewed, so it counts as no
                // session.
                return string.IsNullOrEmpty(saved.RefreshToken) ? null : saved;
            }
            catch { return null; }
        }

        /// <summary>
        /// Deletion errors are swallowed, so clearing the local session never throws.
        /// </summary>
        public static void Clear()
        {
            try { if (File.Exists(AppPaths.SessionFile)) File.Delete(AppPaths.SessionFile); }
            catch { /* ignore */ }
        }
    }

    /// <summary>DPAPI (CurrentUser). Namespace <c>System.Security</c> is off-limits, hence P/Invoke.</summary>
    internal static class Dpapi
    {
        /// <summary>
        /// Matches the Win32 DATA_BLOB layout: a byte count followed by a pointer to the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

        // A fixed, non-secret entropy value. DPAPI already binds the blob to this Windows user.
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("BrateRix-th/RevitExtension/session/v1");

        /// <summary>
        /// Stops DPAPI from showing any prompt; a call that would need one fails instead.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[] Protect(byte[] data)
        {
            return Run(data, protect: true);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return Run(data, protect: false);
        }

        /// <summary>
        /// Copies the input and the fixed entropy into unmanaged blobs, calls the protect or
        /// unprotect API and copies the output back, throwing with the Win32 error code on failure.
        /// The finally frees the two input blobs with FreeHGlobal to match Blob's AllocHGlobal, and
        /// frees the output with LocalFree because DPAPI allocates that buffer itself.
        /// </summary>
        private static byte[] Run(byte[] data, bool protect)
        {
            var input = Blob(data);
            var entropy = Blob(Entropy);
            var output = new DATA_BLOB();
            try
            {
                bool ok = protect
                    ? CryptProtectData(ref input, "BrateRix-th", ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
                if (!ok) throw new InvalidOperationException("DPAPI error " + Marshal.GetLastWin32Error());
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (entropy.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entropy.pbData);
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }

        private static DATA_BLOB Blob(byte[] data)
        {
            // At least one byte is allocated, so an empty array still gets a real pointer while
            // cbData stays 0.
            var blob = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
            Marshal.Copy(data, 0, blob.pbData, data.Length);
            return blob;
        }
    }
}
