namespace FaceReady.Tests;

/// Jobs 5 to 12 through Licensing, each test on a fresh registry stand-in folder.
[Collection("Licensing")]
public class LicensingTests
{
    readonly string _root = Directory.CreateTempSubdirectory().FullName;

    public LicensingTests() => Environment.SetEnvironmentVariable("REGISTRY_ROOT", _root);

    [Fact]
    public void FreshDeviceStartsASevenDayTrial()
    {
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
        Licensing.SetPref("TrialStart", DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds().ToString());
        Assert.True(Licensing.Expired);
        Assert.Equal("1", Licensing.WatermarkFlag());
        Assert.False(Licensing.EffectsAllowed);
    }

    [Fact]
    public void PartialTrialDaysRoundUp()
    {
        Licensing.SetPref("TrialStart", DateTimeOffset.UtcNow.AddDays(-2.5).ToUnixTimeMilliseconds().ToString());
        Assert.Equal(Licensing.Access.Trialing, Licensing.Current(out var days));
        Assert.Equal(5, days);
    }

    [Fact]
    public void DeviceHashIsStableAndFollowsTheMachineGuid()
    {
        var hash = Licensing.DeviceHash();
        Assert.Equal(hash, Licensing.DeviceHash());
        Assert.NotNull(Licensing.GetPref("DeviceId"));
        var crypto = Directory.CreateDirectory(Path.Combine(_root, "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Cryptography"));
        File.WriteAllText(Path.Combine(crypto.FullName, "MachineGuid"), "4c4c4544-0042-3510-8052-b4c04f4e3132");
        Assert.NotEqual(hash, Licensing.DeviceHash());
    }

    [Fact]
    public void SchemeIsRegisteredForThisExecutable()
    {
        Licensing.RegisterScheme();
        var command = Path.Combine(_root, "HKEY_CURRENT_USER", "Software", "Classes", "faceready", "shell", "open", "command", "(Default)");
        Assert.Equal("\"" + Environment.ProcessPath + "\" \"%1\"", File.ReadAllText(command));
        Assert.True(Licensing.IsDeepLink("FaceReady://checkout/done"));
        Assert.False(Licensing.IsDeepLink("checkout"));
    }
}
