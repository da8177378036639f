/*
 * Runs Licensing against the file-backed registry in a fresh temporary folder for each test, and
 * points the network calls at a loopback Accounts listener. The "Licensing" collection makes xUnit
 * run these tests one after another. That matters because they share process-wide environment
 * variables and Licensing's static providers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FaceReady.Tests;

/// Jobs 5 to 12 through Licensing, each test on a fresh registry stand-in folder.
[Collection("Licensing")]
public class LicensingTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Registry keys read REGISTRY_ROOT again on every call, so this redirects every preference
    /// read or written during the test.
    /// </summary>
    public LicensingTests() => Environment.SetEnvironmentVariable("REGISTRY_ROOT", _root);

    [Fact]
    public void FreshDeviceStartsASevenDayTrial()
    {
        // With no TrialStart stored, the full 7 days remain.
        Assert.Equal(Licensing.Access.Trialing, Licensing.Current(out var days));
        Assert.Equal(7, days);
        Assert.Equal("1", Licensing.WatermarkFlag());
        Assert.True(Licensing.EffectsAllowed);
        Assert.False(Licensing.IsActivated);
        Assert.Equal("", Licensing.AccountEmail);
    }

    [Fact]
    public void TrialEndsAfterSevenDays()
    {
        // The start is stored as Unix milliseconds in text, and 8 days ago is past the 7-day
        // trial.
        Licensing.SetPref("TrialStart", DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds().ToString());
        Assert.True(Licensing.Expired);
        Assert.Equal("1", Licensing.WatermarkFlag());
        Assert.False(Licensing.EffectsAllowed);
    }

    [Fact]
    public void PartialTrialDaysRoundUp()
    {
        // After 2.5 days, 4.5 days remain, which rounds up to 5.
        Licensing.SetPref("TrialStart", DateTimeOffset.UtcNow.AddDays(-2.5).ToUnixTimeMilliseconds().ToString());
        Assert.Equal(Licensing.Access.Trialing, Licensing.Current(out var days));
        Assert.Equal(5, days);
    }

    [Fact]
    public void DeviceHashIsStableAndFollowsTheMachineGuid()
    {
        // The first call stores a DeviceId preference, and the second returns the same hash.
        var hash = Licensing.DeviceHash();
        Assert.Equal(hash, Licensing.DeviceHash());
        Assert.NotNull(Licensing.GetPref("DeviceId"));
        // Writing a MachineGuid value changes the hash, so the hash depends on it as well as on
        // DeviceId.
        var crypto = Directory.CreateDirectory(Path.Combine(_root, "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Cryptography"));
        File.WriteAllText(Path.Combine(crypto.FullName, "MachineGuid"), "4c4c4544-0042-3510-8052-b4c04f4e3132");
        Assert.NotEqual(hash, Licensing.DeviceHash());
    }

    [Fact]
    public void SchemeIsRegisteredForThisExecutable()
    {
        Licensing.RegisterScheme();
        // The "(Default)" file holds the key's unnamed value. The command quotes both the
        // executable path and %1.
        var command = Path.Combine(_root, "HKEY_CURRENT_USER", "Software", "Classes", "faceready", "shell", "open", "command", "(Default)");
        Assert.Equal("\"" + Environment.ProcessPath + "\" \"%1\"", File.ReadAllText(command));
        Assert.True(Licensing.IsDeepLink("FaceReady://checkout/done"));
        Assert.False(Licensing.IsDeepLink("checkout"));
    }

    [Fact]
    public async Task RefreshSendsTheDeviceReportAndARefusalKeepsTheTrial()
    {
        using var server = new Accounts(403, """{"error": "refused"}""");
        Environment.SetEnvironmentVariable("ACCOUNTS_URL", server.Url);
        Licensing.EngineProvider = "ov-gpu";
        // A provider that throws is sent as a null cameraState rather than stopping the check.
        Licensing.CameraStateProvider = () => throw new InvalidOperationException();
        Licensing.FrameStateProvider = () => "no-frames";
        Licensing.CameraDetailProvider = () => "pnputil exit 5";
        Licensing.CameraArchProvider = () => "x64";
        Licensing.VersionProvider = () => "1.2.3";
        // A session of 0.4 seconds is sent as null.
        Licensing.SessionSecondsProvider = () => 0.4;

        // A 403 answer makes the refresh return false, and the trial below stays at 7 days.
        Assert.False(await Licensing.RefreshAsync());

        var (path, body) = Assert.Single(server.Requests);
        Assert.Equal("/api/check", path);
        var report = JsonDocument.Parse(body).RootElement;
        Assert.Equal(Licensing.DeviceHash(), report.GetProperty("deviceHash").GetString());
        Assert.Equal("ov-gpu", report.GetProperty("engine").GetString());
        Assert.Equal(JsonValueKind.Null, report.GetProperty("cameraState").ValueKind);
        Assert.Equal("no-frames", report.GetProperty("frameState").GetString());
        Assert.Equal("pnputil exit 5", report.GetProperty("cameraDetail").GetString());
        Assert.Equal("x64", report.GetProperty("cameraArchitecture").GetString());
        Assert.Equal("1.2.3", report.GetProperty("version").GetString());
        Assert.Equal(JsonValueKind.Null, report.GetProperty("sessionSeconds").ValueKind);
        Assert.Equal(Licensing.Access.Trialing, Licensing.Current(out var days));
        Assert.Equal(7, days);
    }

    [Fact]
    public async Task ActivationStartChecksTheEmailThenPassesOnTheServersRefusal()
    {
        using var server = new Accounts(429, """{"error": "Too many codes today."}""");
        Environment.SetEnvironmentVariable("ACCOUNTS_URL", server.Url);
        // An address without a dot in its domain part is refused locally, before any request is
        // made.
        Assert.Equal((false, "Enter a valid email address."), await Licensing.StartActivationAsync("me@example"));
        Assert.Empty(server.Requests);
        // A padded, mixed-case address passes the local check, and the server's error text comes
        // back unchanged.
        Assert.Equal((false, "Too many codes today."), await Licensing.StartActivationAsync(" Me@Example.com "));
        Assert.Equal("/api/activate-start", Assert.Single(server.Requests).Path);
    }

    [Fact]
    public async Task ConfirmationTakesNoTokenButOneSignedByTheKeyInTheCode()
    {
        // A freshly made key, not one Licensing holds, signs the token. The claims name this
        // device and expire in 30 days, so only the signature can cause the rejection.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var claims = JsonSerializer.Serialize(new { iss = "faceready", state = "subscribed", deviceHash = Licensing.DeviceHash(),
            exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() });
        var signed = B64Url(Encoding.UTF8.GetBytes("""{"alg":"ES256","typ":"JWT"}""")) + "." + B64Url(Encoding.UTF8.GetBytes(claims));
        var sig = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        using var server = new Accounts(200, JsonSerializer.Serialize(new { token = signed + "." + B64Url(sig) }));
        Environment.SetEnvironmentVariable("ACCOUNTS_URL", server.Url);

        // Five digits are refused locally, and no request is sent.
        Assert.Equal((false, "Enter the 6-digit code."), await Licensing.ConfirmActivationAsync("me@example.com", "12345"));
        Assert.Empty(server.Requests);
        Assert.Equal((false, "Couldn't verify the licence. Try again."), await Licensing.ConfirmActivationAsync("me@example.com", "123456"));
        Assert.Equal("/api/activate-confirm", Assert.Single(server.Requests).Path);
        // After a rejected token nothing is stored: the device is not activated and is still on
        // trial.
        Assert.False(Licensing.IsActivated);
        Assert.Equal(Licensing.Access.Trialing, Licensing.Current(out _));
    }

    [Fact]
    public async Task UnreachableServerIsReportedAndTheReceiptStaysQuiet()
    {
        // FreePort returns a port with nothing listening, so the connection is refused.
        // ReportInstalledAsync must then finish without throwing.
        Environment.SetEnvironmentVariable("ACCOUNTS_URL", "http://127.0.0.1:" + Accounts.FreePort());
        Assert.Equal((false, "Couldn't reach the server — check your connection."), await Licensing.StartActivationAsync("me@example.com"));
        await Licensing.ReportInstalledAsync("1.2.3");
    }
}
