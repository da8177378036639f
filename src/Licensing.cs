using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FaceReady;

/// Licensing — the device's entitlement state: a signed server token when we have one,
/// otherwise a locally-started 7-day trial. Subscribers lose the watermark; an expired
/// device keeps the camera but loses the effects.
internal static class Licensing
{
    static string Base => Environment.GetEnvironmentVariable("ACCOUNTS_URL") ?? "https://accounts.example";
    const string RegApp = @"Software\Ixravo\FaceReady"; // HKCU
    const int TrialDays = 7;

    // The public half of the key whose private half signs entitlement tokens.
    const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYeO13cy7jkm1IKkmhpLlrFJ+gJD3wEHFB8sVPyhV3Sge2IqCCti+X8H+SCw9fl/bsKN2hohf5nOiSNrcvOrIVA==";

    // Set by the app so the refresh can report the device's state.
    public static string? EngineProvider;               // the engine in use
    /// <summary>
    /// Each provider is optional; a null or throwing provider leaves its field null in the refresh
    /// report.
    /// </summary>
    public static Func<string?>? CameraStateProvider;  // "ok" | "fail:<stage>" | "unset"
    public static Func<string?>? FrameStateProvider;   // "live:WxH@FPS" | "no-capture" | "no-frames" | "no-engine"
    public static Func<string?>? CameraDetailProvider; // the failed camera setup's own detail, when there was one
    public static Func<string?>? CameraArchProvider;   // the architecture recorded with a failed camera setup
    public static Func<string?>? VersionProvider;      // the installed app version
    public static Func<double>?  SessionSecondsProvider; // time spent in the app this session

    // Device binding: a hash of the machine's MachineGuid, or of a stored random id when that can't be read.
    public static string DeviceHash()
    {
        string guid;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value falls back to the stored random id, so the hash stays stable
            // across runs either way.
            guid = k?.GetValue("MachineGuid")?.ToString() ?? FallbackId();
        }
        catch { guid = FallbackId(); }
        // The "faceready:" prefix means this hash differs from a plain hash of the same id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("faceready:" + guid))).ToLowerInvariant();
    }

    static string FallbackId()
    {
        var id = GetPref("DeviceId");
        // The id is created once and persisted, so later calls return the same one.
        if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString(); SetPref("DeviceId", id); }
        return id;
    }

    // MARK: - local state

    public static string? GetPref(string n)
    {
        using var k = Registry.CurrentUser.OpenSubKey(RegApp);
        return k?.GetValue(n)?.ToString();
    }
    public static void SetPref(string n, string v)
    {
        // CreateSubKey opens the key or creates it, so a first-ever write succeeds.
        using var k = Registry.CurrentUser.CreateSubKey(RegApp)!;
        k.SetValue(n, v);
    }
    private static void DelPref(string n)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RegApp)!;
        k.DeleteValue(n, throwOnMissingValue: false);
    }

    public static bool IsActivated => GetPref("EmailVerified") == "1";
    public static string AccountEmail => GetPref("Email") ?? "";

    // MARK: - cached entitlement (the signed server snapshot, if we have one)

    private record Snapshot(string state, double trialEndsAt, string token, double tokenExp);

    static Snapshot? _ent;
    private static Snapshot? Ent
    {
        get
        {
            // The parsed snapshot is cached for the process; Save updates the cache and the
            // registry together.
            if (_ent is not null) return _ent;
            var raw = GetPref("Entitlement");
            if (string.IsNullOrEmpty(raw)) return null;
            // A corrupt stored value gives null each time and falls back to the local trial; it is
            // never cached.
            try { _ent = JsonSerializer.Deserialize<Snapshot>(raw); } catch { return null; }
            return _ent;
        }
    }
    private static void Save(Snapshot s) { _ent = s; SetPref("Entitlement", JsonSerializer.Serialize(s)); }

    private static double NowSecs => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static double NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public enum Access { Trialing, Subscribed, Expired }

    /// The state we believe right now: a valid signed token if we have one, otherwise the
    /// locally-started 7-day trial, so the first launch works with no network.
    /// Gives the days left in the trial.
    public static Access Current(out int daysLeft)
    {
        var s = Ent;
        // tokenExp is in seconds while trialEndsAt is in milliseconds; an expired token falls
        // through to the local trial.
        if (s is not null && NowSecs < s.tokenExp)
        {
            switch (s.state)
            {
                case "subscribed": daysLeft = 0; return Access.Subscribed;
                case "expired": daysLeft = 0; return Access.Expired;
                // Any state other than subscribed or expired is treated as a trial bounded by the
                // server's end time.
                default:
                    daysLeft = DaysLeft(s.trialEndsAt);
                    if (daysLeft <= 0) return Access.Expired;
                    break;
            }
            return Access.Trialing;
        }
        daysLeft = LocalTrialDaysLeft();
        if (daysLeft <= 0) return Access.Expired;
        return Access.Trialing;
    }

    private static int DaysLeft(double trialEndsAtMs)
    {
        var ms = trialEndsAtMs - NowMs;
        // Partial days round up: 1.2 days remaining shows 2; a past end time gives 0.
        return Math.Max(0, (int)Math.Ceiling(ms / 86_400_000));
    }
    private static int LocalTrialDaysLeft()
    {
        // The first call with no valid stored start begins the trial now and persists that start.
        if (!long.TryParse(GetPref("TrialStart"), out var start)) { start = (long)NowMs; SetPref("TrialStart", start.ToString()); }
        var used = (NowMs - start) / 86_400_000;
        // Fractional days used round up the remainder: 2.5 days used of 7 leaves ceil(4.5) = 5.
        return Math.Max(0, (int)Math.Ceiling(TrialDays - used));
    }

    public static bool Expired { get { return Current(out _) == Access.Expired; } }

    // MARK: - decisions a window reads back

    /// Read live, never cached. What the watermark filter reads.
    public static string WatermarkFlag() =>
        EntitlementPolicy.WatermarkOn(PolicyState()) ? "1" : "0";

    public static bool EffectsAllowed => EntitlementPolicy.EffectsAllowed(PolicyState());

    static EntitlementPolicy.State PolicyState() => Current(out _) switch
    {
        Access.Subscribed => EntitlementPolicy.State.Subscribed,
        Access.Expired => EntitlementPolicy.State.Expired,
        _ => EntitlementPolicy.State.Trialing,
    };

    // MARK: - network

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// Ask the server for the current state. Returns true when a subscription is newly recognised.
    public static async Task<bool> RefreshAsync()
    {
        // This is captured before the refresh so that only a transition into Subscribed returns
        // true.
        var wasSubscribed = Current(out _) == Access.Subscribed;
        try
        {
            // Each provider may fail on its own; a failure just leaves that field null.
            string? camera = null, frames = null, cameraDetail = null, cameraArch = null;
            try { camera = CameraStateProvider?.Invoke(); } catch { }
            try { frames = FrameStateProvider?.Invoke(); } catch { }
            try { cameraDetail = CameraDetailProvider?.Invoke(); } catch { }
            try { cameraArch = CameraArchProvider?.Invoke(); } catch { }
            string? installedVersion = null;
            double? secondsInApp = null;
            try { installedVersion = VersionProvider?.Invoke(); } catch { }
            // Under a second is sent as null; otherwise the value is rounded to whole seconds.
            try { var s = SessionSecondsProvider?.Invoke() ?? 0; if (s >= 1) secondsInApp = Math.Round(s); } catch { }
            var payload = JsonSerializer.Serialize(new
            {
                deviceHash = DeviceHash(), platform = "win", engine = EngineProvider,
                cameraState = camera, frameState = frames,
                cameraDetail, cameraArchitecture = cameraArch,
                version = installedVersion, sessionSeconds = secondsInApp,
            });
            using var resp = await Http.PostAsync(Base + "/api/check",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            // Any failure leaves the saved snapshot untouched, so the last valid token keeps
            // applying.
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync();
            if (!ApplyTokenResponse(body)) return false;
            return !wasSubscribed && Current(out _) == Access.Subscribed;
        }
        catch { return false; }   // offline: keep the signed token we have
    }

    /// The install receipt: one small "this install is live" report. Best-effort,
    /// fire-and-forget: a short timeout, and every failure swallowed — it must never
    /// delay or block startup.
    public static async Task ReportInstalledAsync(string version)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new { deviceHash = DeviceHash(), platform = "win", version });
            // This 5-second cancellation is shorter than the client's 12-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var resp = await Http.PostAsync(Base + "/api/installed",
                new StringContent(payload, Encoding.UTF8, "application/json"), cts.Token);
        }
        catch { /* offline: nothing to retry, nothing to show */ }
    }

    /// Step 1 of activation: email a 6-digit code.
    public static async Task<(bool ok, string error)> StartActivationAsync(string email)
    {
        // Normalised the same way as in the confirm step, so both steps send the same address.
        email = email.Trim().ToLowerInvariant();
        if (!IsEmail(email)) return (false, "Enter a valid email address.");
        try
        {
            var payload = JsonSerializer.Serialize(new { deviceHash = DeviceHash(), email });
            using var resp = await Http.PostAsync(Base + "/api/activate-start",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            var body = await resp.Content.ReadAsStringAsync();
            return resp.IsSuccessStatusCode ? (true, "") : (false, ServerError(body) ?? "Couldn't send the code. Try again.");
        }
        catch { return (false, "Couldn't reach the server — check your connection."); }
    }

    /// Step 2: prove the code and bind this email to this device. The returned token replaces the
    /// signed snapshot, and the email is remembered.
    public static async Task<(bool ok, string error)> ConfirmActivationAsync(string email, string code)
    {
        code = code.Trim();
        // Exactly six ASCII-or-Unicode digits are required; this is checked locally before any
        // request.
        if (code.Length != 6 || !code.All(char.IsDigit)) return (false, "Enter the 6-digit code.");
        try
        {
            var payload = JsonSerializer.Serialize(new { deviceHash = DeviceHash(), email = email.Trim().ToLowerInvariant(), code, platform = "win" });
            using var resp = await Http.PostAsync(Base + "/api/activate-confirm",
                new StringContent(payload, Encoding.UTF8, "application/json"));
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, ServerError(body) ?? "That code didn't match. Try again.");
            // The email is stored as verified only after a valid token has been saved.
            if (!ApplyTokenResponse(body)) return (false, "Couldn't verify the licence. Try again.");
            SetPref("Email", email.Trim().ToLowerInvariant());
            SetPref("EmailVerified", "1");
            return (true, "");
        }
        catch { return (false, "Couldn't reach the server — check your connection."); }
    }

    /// The checkout and billing-portal pages for this device.
    public static string CheckoutUrl(string plan) => $"{Base}/api/checkout?device={DeviceHash()}&plan={plan}";
    public static string PortalUrl() => Base + "/api/portal?device=" + DeviceHash();

    // MARK: - token handling

    private static bool ApplyTokenResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("token", out var tokEl)) return false;
            var tok = tokEl.GetString() ?? "";
            var claims = VerifyToken(tok);
            if (claims is null) return false;
            // A token bound to a different device is rejected; a token with no deviceHash claim is
            // accepted.
            if (claims.Value.TryGetProperty("deviceHash", out var d) && d.GetString() != DeviceHash()) return false;
            // A missing "state" claim throws and rejects the token; a null value falls back to
            // "trialing".
            var state = claims.Value.GetProperty("state").GetString() ?? "trialing";
            // Missing times default to 0, and a tokenExp of 0 makes Current ignore the snapshot at
            // once.
            var trialEndsAt = claims.Value.TryGetProperty("trialEndsAt", out var t) ? t.GetDouble() : 0;
            var exp = claims.Value.TryGetProperty("exp", out var e) ? e.GetDouble() : 0;
            Save(new Snapshot(state, trialEndsAt, tok, exp));
            return true;
        }
        catch { return false; }
    }

    /// Verify a compact ES256 JWT against the public key and return its claims, or null.
    /// JOSE P-256 signatures are 64 bytes in the IEEE P1363 fixed-field layout,
    /// so no DER conversion is needed for VERIFY.
    private static JsonElement? VerifyToken(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            var sig = B64Url(parts[2]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            // The signature is checked before the payload is parsed, so unsigned claims are never
            // read.
            if (!ecdsa.VerifyData(signed, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            var payload = JsonDocument.Parse(B64Url(parts[1])).RootElement;
            if (payload.TryGetProperty("iss", out var iss) && iss.GetString() != "faceready") return null;
            // An absent iss or exp claim passes these checks; only a present, mismatched value
            // rejects the token.
            if (payload.TryGetProperty("exp", out var exp) && exp.GetDouble() < NowSecs) return null;
            // Clone lets the claims outlive the document, which is disposed with no using here
            // only because RootElement is kept.
            return payload.Clone();
        }
        catch { return null; }
    }

    static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding stripped by base64url; a length with remainder 1 is left alone and
        // fails to decode.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    static string? ServerError(string json)
    {
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null; }
        catch { return null; }
    }
    static bool IsEmail(string e) => Regex.IsMatch(e, @"^[^\s@]+@[^\s@]+\.[^\s@]+$");

    // MARK: - the faceready:// scheme
    //
    // Registered per user, so a browser checkout can hand a callback back to this install.

    public static void RegisterScheme()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\faceready")!)
            {
                k.SetValue("", "URL:FaceReady");          // REG_SZ
                k.SetValue("URL Protocol", "");           // REG_SZ, empty
                using var c = Registry.CurrentUser.CreateSubKey(@"Software\Classes\faceready\shell\open\command")!;
                // "%1" receives the full callback URL as one quoted argument to this executable.
                c.SetValue("", "\"" + exe + "\" \"%1\"");
            }
        }
        catch { /* nothing to fall back to */ }
    }

    /// `true` when `arg` is a `faceready://` callback.
    public static bool IsDeepLink(string arg) => arg.StartsWith("faceready://", StringComparison.OrdinalIgnoreCase);
}
