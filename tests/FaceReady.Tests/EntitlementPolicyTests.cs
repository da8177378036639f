/*
 * Checks each of the three states against its expected pair: among these, only Subscribed turns
 * the watermark off and only Expired turns effects off.
 */
namespace FaceReady.Tests;

/// Job 4: what each entitlement state allows.
public class EntitlementPolicyTests
{
    [Theory]
    [InlineData(EntitlementPolicy.State.Trialing, true, true)]
    [InlineData(EntitlementPolicy.State.Subscribed, false, true)]
    [InlineData(EntitlementPolicy.State.Expired, true, false)]
    public void EachStateSetsWatermarkAndEffects(EntitlementPolicy.State state, bool watermark, bool effects)
    {
        Assert.Equal(watermark, EntitlementPolicy.WatermarkOn(state));
        Assert.Equal(effects, EntitlementPolicy.EffectsAllowed(state));
    }
}
