/*
 * Brings together the engine's output, the camera setup files and the licensing, then acts on the
 * command-line arguments. It first sets Licensing's static provider delegates, then starts the
 * install report without waiting for it, then reads engine lines from redirected standard input
 * until the stream ends, and only then dispatches on the arguments. The camera providers reread
 * the build value and the app folder's files on every call, so each report sees the files as they
 * are at that moment. The install report is awaited just before exit, so it runs alongside
 * everything else.
 */
using System.Reflection;
using Microsoft.Win32;

namespace FaceReady;

/// The start: joins the engine's output, the camera setup files and the licensing, then does what
/// the arguments ask for.
internal static class Program
{
    /// <summary>
    /// Printed for any argument list that no case matches, and the exit code is then 2.
    /// </summary>
    const string Usage = "usage: FaceReady [faceready://… | activate EMAIL | confirm EMAIL CODE | checkout PLAN | portal]";

    static async Task<int> Main(string[] args)
    {
        // Captured before any other work so that the session length is measured from process
        // start.
        var started = DateTime.UtcNow;
        Licensing.RegisterScheme();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        Licensing.VersionProvider = () => version;
        Licensing.SessionSecondsProvider = () => (DateTime.UtcNow - started).TotalSeconds;
        // Not awaited here, so the receipt runs while input is read and the command runs; it is
        // awaited at the end of Main.
        var installed = Licensing.ReportInstalledAsync(version);

        // The camera: the Windows build, and the setup's success flag and result file in the app's folder.
        int build;
        // If the key or value is absent, the ?. chain yields null, TryParse fails and build stays
        // 0.
        using (var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            int.TryParse(nt?.GetValue("CurrentBuildNumber")?.ToString(), out build);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FaceReady");
        var resultFile = Path.Combine(folder, "camera-setup.json");
        // These local functions read the disk on every call rather than once, so a flag or result
        // written after startup is still seen.
        bool Flag() => File.Exists(Path.Combine(folder, "camera-ok"));
        string? Result() => File.Exists(resultFile) ? File.ReadAllText(resultFile) : null;
        Licensing.CameraStateProvider = () => EngineDiagnostics.CameraStateFor(build, Flag(), Result());
        Licensing.CameraDetailProvider = () => EngineDiagnostics.CameraFailDetailFor(build, Flag(), Result());
        Licensing.CameraArchProvider = () => EngineDiagnostics.CameraFailArchFrom(Flag(), Result());

        // The engine: its output lines arrive on standard input. No video buffer is attached, so no frames are counted.
        bool engine = false, capture = false;
        string? stalled = null;
        // Only a redirected stream is read. The loop ends when the input closes, and nothing below
        // runs until then.
        if (Console.IsInputRedirected)
            for (string? line; (line = Console.ReadLine()) != null;)
            {
                engine = true;
                // The |= keeps capture true once any line has shown the marker.
                capture |= EngineDiagnostics.IsCaptureOpen(line);
                // Lines without a provider tag return null, and the ?? keeps the last provider
                // seen. For example, "vercila: provider facedeage -> ov-gpu" sets ov-gpu, and a
                // later "engine: frame 42" leaves it.
                Licensing.EngineProvider = EngineDiagnostics.DeageProvider(line) ?? Licensing.EngineProvider;
                // Each friendly message is printed when it arrives. The last one is kept in
                // stalled for the preview overlay.
                if (EngineDiagnostics.Friendly(line) is { } message) Console.WriteLine(stalled = message);
            }
        // The zeros stand for frame count, width, height and rate. With engine and capture both
        // true, a width of 0 gives "no-frames", and that is what the process test sees in the
        // report.
        Licensing.FrameStateProvider = () => EngineDiagnostics.FrameStateFrom(engine, capture, 0, 0, 0, 0);

        var code = 0;
        switch (args)
        {
            case []:
            case [var link, ..] when Licensing.IsDeepLink(link):
                await ShowWindow(stalled);
                break;
            case ["activate", var email, ..]:
                var (sent, sendError) = await Licensing.StartActivationAsync(email);
                // The email goes to Licensing as typed and is only trimmed for the message.
                Console.WriteLine(sent ? "A 6-digit code is on its way to " + email.Trim() : sendError);
                code = sent ? 0 : 1;
                break;
            case ["confirm", var email, var digits, ..]:
                var (confirmed, confirmError) = await Licensing.ConfirmActivationAsync(email, digits);
                // AccountEmail is read after the confirmation, so it shows the stored account.
                Console.WriteLine(confirmed ? "Activated for " + Licensing.AccountEmail : confirmError);
                code = confirmed ? 0 : 1;
                break;
            case ["checkout", var plan, ..]:
                Console.WriteLine(Licensing.CheckoutUrl(plan));
                break;
            case ["portal", ..]:
                Console.WriteLine(Licensing.PortalUrl());
                break;
            default:
                Console.WriteLine(Usage);
                code = 2;
                break;
        }
        // Awaiting here keeps the process alive until the install report finishes. The tests show
        // it completes quietly when the server can't be reached.
        await installed;
        return code;
    }

    /// What the window shows: the entitlement, what it allows, the camera and the preview overlay.
    static async Task ShowWindow(string? stalled)
    {
        // A refused check returns false, so the thanks appear only when the server recognises a
        // subscription.
        if (await Licensing.RefreshAsync()) Console.WriteLine("Subscription recognised: thank you!");
        // The days count is used only for a trial. For example, 1 gives "1 day left" and 5 gives
        // "5 days left".
        Console.WriteLine(Licensing.Current(out var days) switch
        {
            Licensing.Access.Subscribed => "Subscribed",
            Licensing.Access.Expired => "Trial ended",
            _ => $"Trial: {days} day{(days == 1 ? "" : "s")} left",
        });
        if (Licensing.IsActivated) Console.WriteLine("Account: " + Licensing.AccountEmail);
        Console.WriteLine("Watermark: " + (Licensing.WatermarkFlag() == "1" ? "on" : "off"));
        Console.WriteLine("Effects: " + (Licensing.EffectsAllowed ? "allowed" : "off"));
        // The null-forgiving operators rely on Main having set these providers before ShowWindow
        // is called.
        var camera = Licensing.CameraStateProvider!()!;
        Console.WriteLine("Camera: " + camera);
        if (EngineDiagnostics.CameraNotice(camera) is { } notice) Console.WriteLine(notice);
        if (Licensing.CameraDetailProvider!() is { } detail) Console.WriteLine("Detail: " + detail);
        // Main always passes zero frames, so the frame state can't begin with "live:" in the
        // tested cases, and the overlay is worked out from the stall message.
        var overlay = EngineDiagnostics.PreviewOverlay(Licensing.FrameStateProvider!()!.StartsWith("live:"), stalled);
        // A null overlay matches no pattern and prints nothing.
        if (overlay is var (heading, body)) Console.WriteLine($"{heading}: {body}");
    }
}
