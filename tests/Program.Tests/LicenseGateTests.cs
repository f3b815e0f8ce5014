using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalvoLix;

namespace Program.Tests;

// The licence gate in a profile of its own: LicenseGate keeps its session in the per-user
// ApplicationData folder, which Mono takes from XDG_CONFIG_HOME. The licence server's address never
// resolves, so every check here ends as unreachable.
[Collection("Console")]
public sealed class LicenseGateTests : IDisposable
{
    private static readonly string Profile = Path.Combine(Path.GetTempPath(), "talvolix-licence-" + Guid.NewGuid().ToString("N"));
    private readonly string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LicenseGateTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Profile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        if (Directory.Exists(Profile)) Directory.Delete(Profile, true);
    }

    public static TheoryData<Document?> Refused => new() { null, new Document { IsFamilyDocument = true }, new Document() };

    [Theory, MemberData(nameof(Refused))]
    public void LicensedCommandsAreUnavailableWithoutDocumentInFamilyOrWithoutSession(Document? document) =>
        Assert.False(new LicenseAvailability().IsCommandAvailable(new UIApplication(document), new CategorySet()));

    [Fact]
    public void SignInWithoutTheLicenceServerEndsOfflineAndStoresNoSession()
    {
        Assert.Equal(LicenseGate.SignInOutcome.Offline, LicenseGate.TrySignIn("user@example.com", "secret", true));
        Assert.Null(LicenseGate.OfflineTimeRemaining());
        Assert.False(LicenseGate.VerifyNow());
    }

    [Fact]
    public void SessionVerifiedEightDaysAgoDoesNotPass()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Profile, "BrateRix")).FullName;
        var json = $"{{\"AccessToken\":\"stale\",\"RefreshToken\":null,\"LastVerifiedUtc\":\"{DateTime.UtcNow.AddDays(-8):O}\"}}";
        File.WriteAllBytes(Path.Combine(folder, "supabase-session.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
            Encoding.UTF8.GetBytes("BrateRix license session v2"), DataProtectionScope.CurrentUser));
        try
        {
            // The gate reads this session (its grace ran out a day ago) and still refuses.
            Assert.InRange(LicenseGate.OfflineTimeRemaining()!.Value.TotalDays, -1.01, -0.99);
            Assert.False(LicenseGate.VerifyNow());
            Assert.False(LicenseGate.Verify());
        }
        finally { LicenseGate.Logout(); }
    }

    [Fact]
    public void LicenceInfoSignedOutSaysNotLoggedIn()
    {
        var info = LicenseGate.GetLicenseInfo();
        Assert.Equal(("Not logged in", "Offline", false), (info.User, info.Status, info.IsOnline));
    }
}
