/*
 * Runs the built FaceReady.dll through dotnet with its own registry folder, data folder and
 * loopback Accounts. It feeds engine lines on standard input, then checks the exit code, the
 * printed window and the report the server received.
 */
using System.Diagnostics;
using System.Text.Json;

namespace FaceReady.Tests;

/// The built program run as a process, as a person runs it, on fresh stand-in folders.
public class ProgramTests
{
    readonly string _registry = Directory.CreateTempSubdirectory().FullName;
    readonly string _data = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Closing standard input ends Program's read loop. Without it the process would wait for more
    /// engine lines and never exit.
    /// </summary>
    async Task<(int Code, string Output)> Run(Accounts server, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FaceReady.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["REGISTRY_ROOT"] = _registry;
        // Off Windows, the local application data folder that Program uses follows XDG_DATA_HOME.
        start.Environment["XDG_DATA_HOME"] = _data;
        start.Environment["ACCOUNTS_URL"] = server.Url;
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task StartShowsTheWindowAndReportsTheDevice()
    {
        var nt = Directory.CreateDirectory(Path.Combine(_registry, "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows NT", "CurrentVersion"));
        // Build 22631 passes the Windows gate, so the camera state comes from the failure file.
        File.WriteAllText(Path.Combine(nt.FullName, "CurrentBuildNumber"), "22631");
        var app = Directory.CreateDirectory(Path.Combine(_data, "FaceReady"));
        File.WriteAllText(Path.Combine(app.FullName, "camera-setup.json"),
            """{"ok": false, "stage": "driver-install", "detail": "pnputil exit 5", "arch": "x64"}""");
        using var server = new Accounts(403, """{"error": "refused"}""");

        // These three lines carry a provider tag, the capture marker and a fault with a friendly
        // message.
        var (code, output) = await Run(server,
            "vercila: provider facedeage -> ov-gpu\nengine: streaming cap 1280x720\nmf: camera activate failed\n");

        Assert.Equal(0, code);
        Assert.Contains("Can't open your camera — another app may be using it.", output);
        Assert.Contains("Zoom, Teams and Meet can't see FaceReady yet", output);
        Assert.Contains("Detail: pnputil exit 5", output);
        // Matching these lines as one string also checks their order.
        Assert.Contains("Trial: 7 days left\nWatermark: on\nEffects: allowed\n", output);
        // Only the check request is picked out, because the install report may arrive too.
        var report = JsonDocument.Parse(server.Requests.Single(r => r.Path == "/api/check").Body).RootElement;
        Assert.Equal("fail:driver-install", report.GetProperty("cameraState").GetString());
        Assert.Equal("pnputil exit 5", report.GetProperty("cameraDetail").GetString());
        Assert.Equal("x64", report.GetProperty("cameraArchitecture").GetString());
        // The report shows "no-frames" because Program passes zero frame sizes.
        Assert.Equal("no-frames", report.GetProperty("frameState").GetString());
        Assert.Equal("ov-gpu", report.GetProperty("engine").GetString());
        Assert.Equal("1.0.0.0", report.GetProperty("version").GetString());
    }

    [Fact]
    public async Task CheckoutPrintsTheDevicesPageAndAnUnknownCommandTheUsage()
    {
        using var server = new Accounts(403, "{}");
        var (code, output) = await Run(server, "", "checkout", "pro");
        Assert.Equal(0, code);
        // The device is 64 lowercase hex characters, and the plan is appended unchanged.
        Assert.Matches($@"^{server.Url}/api/checkout\?device=[0-9a-f]{{64}}&plan=pro$", output.Trim());
        var (usageCode, usage) = await Run(server, "", "launch");
        // "launch" matches no case, so the usage line is printed and the exit code is 2.
        Assert.Equal(2, usageCode);
        Assert.StartsWith("usage: FaceReady", usage);
    }
}
