/*
 * Checks EngineDiagnostics' pure functions with plain values and no files or processes. They read
 * engine lines, turn the Windows build, success flag and setup JSON into a camera state, detail,
 * architecture and notice, and turn the engine, capture and frame numbers into a frame state and a
 * preview overlay.
 */
namespace FaceReady.Tests;

/// Jobs 1 to 3: the engine's output, the camera setup state, the frame state and the overlay.
public class EngineDiagnosticsTests
{
    /// <summary>
    /// A recorded failure whose ok is a literal false, shared by the tests. It counts as a failure
    /// only while the success flag is false.
    /// </summary>
    const string Failure = """{"ok": false, "stage": "driver-install", "detail": "pnputil exit 5", "arch": "arm64"}""";

    [Fact]
    public void EngineOutputTellsCaptureProviderAndFault()
    {
        // The marker is found inside a longer line that begins with a timestamp.
        Assert.True(EngineDiagnostics.IsCaptureOpen("[12:00] engine: streaming cap 1280x720"));
        // The trailing space after the provider is trimmed away.
        Assert.Equal("ov-gpu", EngineDiagnostics.DeageProvider("vercila: provider facedeage -> ov-gpu "));
        Assert.Equal("No webcam found. Plug one in, then reopen FaceReady.", EngineDiagnostics.Friendly("mf: no real camera"));
    }

    [Fact]
    public void CaptureMarkerAndProviderTagAreReadAsWritten()
    {
        // The match is case-sensitive, so a capitalised marker is not a capture.
        Assert.False(EngineDiagnostics.IsCaptureOpen("Engine: Streaming Cap"));
        // The value is taken after the tag, and an earlier "->" in the line is ignored.
        Assert.Equal("cpu", EngineDiagnostics.DeageProvider("a -> b vercila: provider facedeage -> cpu"));
        // A tag with no arrow, an arrow with an empty value, and an arrow without the tag each
        // give null.
        Assert.Null(EngineDiagnostics.DeageProvider("a -> b vercila: provider facedeage"));
        Assert.Null(EngineDiagnostics.DeageProvider("vercila: provider facedeage -> "));
        Assert.Null(EngineDiagnostics.DeageProvider("engine: streaming cap -> cpu"));
    }

    [Fact]
    public void FriendlyTakesTheFirstMatchingWording()
    {
        // The line holds more than one known wording, and the first match in Friendly's order
        // wins.
        Assert.Equal("Your camera is below the 1280×720 that FaceReady needs.",
            EngineDiagnostics.Friendly("below the 1280x720 minimum: camera offers no usable video modes"));
        Assert.Equal("No Intel graphics found, so FaceReady is running slower on your processor.",
            EngineDiagnostics.Friendly("de-age running on CPU: Device GPU is not available"));
        // An unknown line gives null, so Program prints nothing and keeps the previous stall
        // message.
        Assert.Null(EngineDiagnostics.Friendly("engine: frame 42"));
    }

    [Fact]
    public void CameraSetupFailureGivesStateDetailArchAndNotice()
    {
        // Build 22631 passes the Windows gate, so the state comes from the file's stage.
        var state = EngineDiagnostics.CameraStateFor(22631, false, Failure);
        Assert.Equal("fail:driver-install", state);
        Assert.Equal("pnputil exit 5", EngineDiagnostics.CameraFailDetailFor(22631, false, Failure));
        Assert.Equal("arm64", EngineDiagnostics.CameraFailArchFrom(false, Failure));
        Assert.StartsWith("Zoom, Teams and Meet can't see FaceReady yet", EngineDiagnostics.CameraNotice(state));
    }

    [Fact]
    public void SuccessFlagOverridesARecordedFailure()
    {
        // A success flag set to true beats a recorded failure. It gives "ok", no detail, no
        // architecture and no notice.
        Assert.Equal("ok", EngineDiagnostics.CameraStateFrom(true, Failure));
        Assert.Null(EngineDiagnostics.CameraFailDetailFrom(true, Failure));
        Assert.Null(EngineDiagnostics.CameraFailArchFrom(true, Failure));
        Assert.Null(EngineDiagnostics.CameraNotice("ok"));
    }

    /// <summary>
    /// Only a JSON boolean false is a failure. A string "false", a missing ok and text that isn't
    /// JSON all give "unset" without throwing.
    /// </summary>
    [Theory]
    [InlineData("""{"ok": "false", "stage": "s", "detail": "d"}""")]
    [InlineData("""{"stage": "s", "detail": "d"}""")]
    [InlineData("not json")]
    public void OnlyALiteralFalseIsAFailure(string json)
    {
        Assert.Equal("unset", EngineDiagnostics.CameraStateFrom(false, json));
        Assert.Null(EngineDiagnostics.CameraFailDetailFrom(false, json));
    }

    /// <summary>
    /// A stage that is only blank space is reported as unknown.
    /// </summary>
    [Fact]
    public void FailureWithoutStageIsUnknown() =>
        Assert.Equal("fail:unknown", EngineDiagnostics.CameraStateFrom(false, """{"ok": false, "stage": " "}"""));

    [Fact]
    public void WindowsBuildGatesTheCamera()
    {
        // 22000 is the lowest build that passes. 21999 fails even with the success flag set, so
        // the build is checked before the flag, and the detail quotes the build number.
        Assert.Equal("ok", EngineDiagnostics.CameraStateFor(22000, true, null));
        var state = EngineDiagnostics.CameraStateFor(21999, true, null);
        Assert.Equal("fail:windows-10", state);
        Assert.Equal("Windows build 21999: the FaceReady camera needs Windows 11 (build 22000 or later)",
            EngineDiagnostics.CameraFailDetailFor(21999, true, null));
        Assert.StartsWith("FaceReady's camera needs Windows 11", EngineDiagnostics.CameraNotice(state));
    }

    [Fact]
    public void LiveFramesHideTheOverlay()
    {
        // A live state is written as width x height @ rate, and a live frame state hides any
        // overlay.
        Assert.Equal("live:1280x720@30", EngineDiagnostics.FrameStateFrom(true, true, 5, 1280, 720, 30));
        Assert.Null(EngineDiagnostics.PreviewOverlay(true, "Camera busy"));
    }

    [Fact]
    public void FrameStateChecksInOrder()
    {
        // The checks run in order: engine, then capture, then width. A negative rate is written as
        // 0.
        Assert.Equal("no-engine", EngineDiagnostics.FrameStateFrom(false, true, 5, 1280, 720, 30));
        Assert.Equal("no-capture", EngineDiagnostics.FrameStateFrom(true, false, 5, 1280, 720, 30));
        Assert.Equal("no-frames", EngineDiagnostics.FrameStateFrom(true, true, 5, 0, 720, 30));
        Assert.Equal("live:1280x720@0", EngineDiagnostics.FrameStateFrom(true, true, 5, 1280, 720, -1));
    }

    [Fact]
    public void OverlayExplainsAStallButNotAnEngineNote()
    {
        // A stall message becomes the body under "No picture yet", while an engine note gets a
        // different heading.
        Assert.Equal(("No picture yet", "Camera busy"), EngineDiagnostics.PreviewOverlay(false, "Camera busy"));
        Assert.Equal("Getting your picture ready…", EngineDiagnostics.PreviewOverlay(false, "Engine: warming up")?.Heading);
    }
}
