using System.Text.Json;

namespace FaceReady;

/// Interprets the engine's own output and the camera setup result file.
internal static class EngineDiagnostics
{
    /// <summary>
    /// Matched ordinally and case-sensitively as a substring, so any change to the engine's wording
    /// silently stops capture detection.
    /// </summary>
    public const string CaptureOpenMarker = "engine: streaming cap";

    /// The oldest Windows build (Windows 11) that can host the FaceReady camera.
    public const int MinCameraBuild = 22000;

    /// The stage reported when this PC's Windows is too old to host the camera.
    public const string OsTooOldStage = "windows-10";

    /// Did the engine actually start the camera? Keyed off the first successful capture start.
    public static bool IsCaptureOpen(string line) =>
        line != null && line.Contains(CaptureOpenMarker, StringComparison.Ordinal);

    /// The de-age provider tag after "->" on the engine's provider line.
    /// Returns null when the line isn't that line.
    public static string DeageProvider(string line)
    {
        // Null, a different line, a line without "->" or an empty tag after it all give null, so
        // callers never see an empty provider.
        if (line == null) return null;
        var at = line.IndexOf("vercila: provider facedeage", StringComparison.Ordinal);
        if (at < 0) return null;
        // The arrow is searched only from the marker onward, so an earlier "->" on the same line
        // is ignored.
        var arrow = line.IndexOf("->", at, StringComparison.Ordinal);
        if (arrow < 0) return null;
        var tag = line[(arrow + 2)..].Trim();
        return tag.Length == 0 ? null : tag;
    }

    /// A reason someone who doesn't know what a GPU is will understand — null for anything benign.
    public static string Friendly(string line)
    {
        // Checks run in order and the first match wins, so a line that matches two wordings gets
        // the earlier message.
        if (string.IsNullOrWhiteSpace(line)) return null;
        if (line.Contains("no real camera", StringComparison.Ordinal))
            return "No webcam found. Plug one in, then reopen FaceReady.";
        if (line.Contains("camera activate failed", StringComparison.Ordinal))
            return "Can't open your camera — another app may be using it. Close it and reopen FaceReady.";
        if (line.Contains("source reader create failed", StringComparison.Ordinal)
            || line.Contains("MFStartup failed", StringComparison.Ordinal))
            return "Windows couldn't start your camera. Restarting your PC usually clears this.";
        // This test comes before the no-usable-mode group, so a too-small camera gets the specific
        // resolution message.
        if (line.Contains("below the 1280x720 minimum", StringComparison.Ordinal))
            return "Your camera is below the 1280×720 that FaceReady needs.";
        // every engine wording for not having a usable mode
        if (line.Contains("camera offers no usable video modes", StringComparison.Ordinal)
            || line.Contains("will not provide RGB32", StringComparison.Ordinal)
            || line.Contains("bad camera dimensions", StringComparison.Ordinal))
            return "Your camera didn't offer a video format FaceReady can use.";
        // The CPU fallback is reported as a slowdown, not a failure, and it is tested before the
        // GPU-start errors.
        if (line.Contains("de-age running on CPU", StringComparison.Ordinal))
            return "No Intel graphics found, so FaceReady is running slower on your processor.";
        if (line.Contains("Device GPU is not available", StringComparison.Ordinal)
            || line.Contains("OpenVINOProviderFactoryCreator", StringComparison.Ordinal))
            return "FaceReady couldn't start on this PC's graphics. Email help@helpdesk.example.";
        if (line.Contains("Vercila.CApi.dll load failed", StringComparison.Ordinal))
            return "Part of FaceReady is missing. Reinstalling should put it back.";
        if (line.Contains("vercila_init failed", StringComparison.Ordinal))
            return "FaceReady's engine couldn't start. Send us Settings → About → Copy diagnostics.";
        // "map failed" is a broad substring, so any engine line that contains it gets the
        // video-buffer message.
        if (line.Contains("shm create failed", StringComparison.Ordinal)
            || line.Contains("map failed", StringComparison.Ordinal))
            return "FaceReady couldn't set up its video buffer. Restarting your PC usually clears this.";
        // Null means nothing worth showing, including for every line that matches none of the
        // wordings above.
        return null;
    }

    /// Reduces the success flag and the setup result file to a camera state:
    /// "ok", "fail:<stage>" or "unset".
    public static string CameraStateFrom(bool flagExists, string resultJson)
    {
        // The success flag overrides the result file, so a stale failure record is ignored once
        // the flag exists.
        if (flagExists) return "ok";
        var stage = FailedStage(resultJson);
        // A file that is absent, unparsable or records success all give "unset", never "fail:".
        return stage != null ? "fail:" + stage : "unset";
    }

    /// The failure detail from the result file, only when that file records a failure.
    public static string CameraFailDetailFrom(bool flagExists, string resultJson)
    {
        // Detail is returned only alongside a recorded failure, so it cannot appear next to an
        // "ok" or "unset" state.
        if (flagExists || FailedStage(resultJson) == null) return null;
        var d = Field(resultJson, "detail");
        return string.IsNullOrWhiteSpace(d) ? null : d;
    }

    /// <summary>
    /// Same gating as the detail: the architecture is reported only while the result file records a
    /// failure.
    /// </summary>
    public static string CameraFailArchFrom(bool flagExists, string resultJson)
    {
        if (flagExists || FailedStage(resultJson) == null) return null;
        var a = Field(resultJson, "arch");
        return string.IsNullOrWhiteSpace(a) ? null : a;
    }

    /// The `stage` of a FAILED result; null whenever the file isn't one (absent, `ok: true`, or not JSON).
    private static string FailedStage(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a literal JSON false counts as failure; a missing "ok", a string "false" or any
            // other value gives null.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.False)
                return null;
            var stage = doc.RootElement.TryGetProperty("stage", out var st) ? st.GetString() : null;
            // A failure without a usable stage still counts as a failure and is reported as
            // "unknown", e.g. "fail:unknown".
            return string.IsNullOrWhiteSpace(stage) ? "unknown" : stage;
        }
        catch { return null; }
    }

    /// The four frame states: no engine, engine but the preview not started,
    /// started but no frames yet, and live with the measured size and rate.
    public static string FrameStateFrom(bool engineRunning, bool captureOpen, int frameCounter,
        int width, int height, int fps)
    {
        // Checked in order, so a missing engine wins over every other condition.
        if (!engineRunning) return "no-engine";
        if (!captureOpen) return "no-capture";
        // A positive counter with a zero width or height is still "no-frames", because a live
        // label needs a real size.
        if (frameCounter <= 0 || width <= 0 || height <= 0) return "no-frames";
        // A zero or negative rate is shown as 0, e.g. "live:1280x720@0".
        return $"live:{width}x{height}@{(fps > 0 ? fps : 0)}";
    }

    /// <summary>
    /// Build 22000 itself passes; for example build 19045 is refused.
    /// </summary>
    public static bool OsCanHostCamera(int osBuild) => osBuild >= MinCameraBuild;

    /// This PC's camera state, or the too-old-Windows failure when this build can't host the camera.
    public static string CameraStateFor(int osBuild, bool flagExists, string resultJson)
        => OsCanHostCamera(osBuild) ? CameraStateFrom(flagExists, resultJson) : $"fail:{OsTooOldStage}";

    /// The failure detail to show: why this Windows build can't host the camera, or the result file's own.
    public static string CameraFailDetailFor(int osBuild, bool flagExists, string resultJson)
        => OsCanHostCamera(osBuild)
            ? CameraFailDetailFrom(flagExists, resultJson)
            : $"Windows build {osBuild}: the FaceReady camera needs Windows 11 (build {MinCameraBuild} or later)";

    /// Heading and body for the preview overlay while no frames flow.
    /// Null while frames flow: nothing to say, and everything to get out of the way.
    public static (string Heading, string Body)? PreviewOverlay(bool live, string stalledText)
    {
        // While live, nothing is overlaid, whatever the stalled text says.
        if (live) return null;
        // A note starting with "Engine:" is not a stall explanation.
        if (!string.IsNullOrWhiteSpace(stalledText) && !stalledText.StartsWith("Engine:", StringComparison.Ordinal))
            return ("No picture yet", stalledText);
        // Used when the stalled text is empty, whitespace or an "Engine:" note.
        return ("Getting your picture ready…",
            "This takes a minute or two the first time FaceReady opens. You don't need to do anything.");
    }

    /// The camera warning worth showing for a camera state, or null when there is none.
    public static string CameraNotice(string cameraState)
    {
        // This exact state gets its own wording, and it must be tested before the general "fail:"
        // prefix below.
        if (cameraState == "fail:" + OsTooOldStage)
            return "FaceReady's camera needs Windows 11, and this PC is on Windows 10 - " +
                   "so Zoom, Teams and Meet can't see it. Click for details.";
        // A null state throws here, so callers must pass one of the state strings.
        if (cameraState.StartsWith("fail:", StringComparison.Ordinal))
            return "Zoom, Teams and Meet can't see FaceReady yet - its camera didn't finish setting up. Click to try again.";
        return null;
    }

    /// One string field from a camera setup result record.
    private static string Field(string json, string name)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A field that exists but is not a string throws inside the try and comes back as
            // null.
            return doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }
}
