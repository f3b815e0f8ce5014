using System.IO;
using BoqServer;
using BrateRix.Revit.Core;

namespace Program.Tests;

[Collection("Console")]
public class BoqClientTests
{
    [Fact]
    public void J3_CheckBoqApi_OfficeClientReadsHealth_AndTurnsKeyRefusalIntoBoqApiException401()
    {
        using var server = StandInServer.Start();
        var api = new BoqApiClient(new BoqSettings { DataSource = BoqSettings.SourceLegacy, ApiBaseUrl = server.BaseUrl, LicenseKey = "K" });
        Assert.Equal("ok", MiniJson.GetString(api.Health(), "status"));

        // A refused key reaches the caller as BoqApiException carrying the HTTP status and the
        // server's message.
        var ex = Assert.Throws<BoqApiException>(() => api.GetBoqItems("PROJECT", "MEP"));
        Assert.Equal(401, ex.StatusCode);
        Assert.Contains("Invalid license key", ex.Message);
    }

    [Fact]
    public void CloudClient_MapsDeadTokenToSignInRequired_AndRefusedLicenceToLicenseRequired()
    {
        using var server = StandInServer.Start();
        var config = new CloudConfig { SupabaseUrl = server.BaseUrl, SupabaseKey = "anon" };
        Assert.Throws<SignInRequiredException>(() => new CloudBoqClient(config, () => "dead-token").GetBoqItems("PROJECT"));

        // A real sign-in gives a valid token, read lazily through the delegate, so these calls get
        // past sign-in and fail on the missing licence instead.
        SupabaseSession session = new SupabaseAuthClient(config).SignInWithPassword("user@example.com", "pw");
        var cloud = new CloudBoqClient(config, () => session.AccessToken);
        Assert.Throws<LicenseRequiredException>(() => cloud.GetAllPriceItems("CONTRACT"));
        Assert.Throws<LicenseRequiredException>(() => cloud.GetCatalogs());
    }

    [Fact]
    public void J8_Account_SignsInFromSettings_LicenceNotValid_SignsOut()
    {
        using var server = StandInServer.Start();
        using var dir = new TestFolder();
        // The URL is written with a trailing slash, and sign-in still works against the server
        // below.
        File.WriteAllText(AppPaths.SettingsFile, "{\"supabaseUrl\":\"" + server.BaseUrl + "/\",\"supabaseKey\":\"anon\"}");
        Func<byte[], byte[]> protect = SessionStore.Protect, unprotect = SessionStore.Unprotect;
        SessionStore.Protect = SessionStore.Unprotect = b => b;   // no DPAPI under Mono
        try
        {
            AccountService.ReloadConfig();
            // The padded, mixed-case address comes back trimmed and lower-cased.
            AccountService.SignIn(" User@Example.com ", "pw");
            Assert.Equal("user@example.com", AccountService.SignedInEmail);
            Assert.True(File.Exists(AppPaths.SessionFile));

            LicenseStatus lic = AccountService.CheckLicense(true);
            Assert.False(lic.Valid);
            Assert.Equal("no_license", lic.Reason);

            AccountService.SignOut();
            Assert.False(AccountService.HasSession);
        }
        finally
        {
            (SessionStore.Protect, SessionStore.Unprotect) = (protect, unprotect);
            // Clears the signed-in state kept by AccountService, so later tests do not inherit
            // this session.
            AccountService.ResetForTests(null);
        }
    }
}
