using System;

namespace BrateRix.Revit.Core
{
    /// <summary>Raised when the cloud (sign-in or data service) cannot be reached or refuses a request.</summary>
    public class CloudException : Exception
    {
        /// <summary>HTTP status of the refused request; null for transport and local errors.</summary>
        public int? Status { get; }

        /// <summary>Error code from the server (or a local one such as <c>not_configured</c>).</summary>
        public string Code { get; }

        public CloudException(string message, int? status = null, string code = null)
            : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    /// <summary>No usable session: the user has to sign in (again).</summary>
    public sealed class SignInRequiredException : CloudException
    {
        public SignInRequiredException(string message) : base(message) { }
    }

    /// <summary>Signed in, but the account holds no valid Revit Extension license.</summary>
    public sealed class LicenseRequiredException : CloudException
    {
        public LicenseRequiredException(string message) : base(message) { }
    }
}
