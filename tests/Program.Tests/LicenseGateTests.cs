using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalvoLix;

namespace Program.Tests;

// The licence gate keeps its session in the per-user ApplicationData folder, which for the whole run is the
// test profile (TestProfile). The licence server's address never resolves, so every check here ends as unreachable.
[Collection("Console")]
public sealed class LicenseGateTests
{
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
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrateRix")).FullName;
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
