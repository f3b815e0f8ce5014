using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalvoLix;

namespace Program.Tests;

// The licence gate keeps its session in the per-user ApplicationData folder, which for the whole run is the
// test profile (TestProfile). The licence server's address never resolves, so every check here ends as unreachable.
[Collection("Console")]
public sealed class LicenseGateTests
{
    public static TheoryData<Document> Refused => new() { new Document { IsFamilyDocument = true }, new Document() };

    [Theory, MemberData(nameof(Refused))]
    public void LicensedCommandsAreUnavailableInFamilyOrWithoutSession(Document document) =>
        Assert.False(new LicenseAvailability().IsCommandAvailable(new UIApplication(document), new CategorySet()));

    [Fact]
    public void J10_SignInWithoutTheLicenceServerEndsOfflineAndStoresNoSession()
    {
        Assert.Equal(LicenseGate.SignInOutcome.Offline, LicenseGate.TrySignIn("user@example.com", "secret", true));
        Assert.Null(LicenseGate.OfflineTimeRemaining());
        Assert.False(LicenseGate.VerifyNow());
    }

    [Fact]
    public void J11_LicenceInfoSignedOutSaysNotLoggedIn()
    {
        var info = LicenseGate.GetLicenseInfo();
        Assert.Equal(("Not logged in", "Offline", false), (info.User, info.Status, info.IsOnline));
    }
}
