namespace FaceReady;

/// The pure bits of entitlement: WHAT each state means. Kept free of I/O so it's unit-testable.
public static class EntitlementPolicy
{
    // The watermark shows in every state but an active subscription.
    public static bool WatermarkOn(State s) => s != State.Subscribed;

    // Effects are on for the trial and for subscribers.
    public static bool EffectsAllowed(State s) => s != State.Expired;

    /// <summary>
    /// The watermark shows for Trialing and Expired; effects are refused only for Expired.
    /// </summary>
    public enum State { Trialing, Subscribed, Expired }
}
