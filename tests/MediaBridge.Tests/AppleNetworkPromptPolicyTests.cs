/*
 * Exercises the policy that decides when to offer the network protection prompt. Observe feeds it
 * each status check, ShouldOffer answers, and SuppressForCurrentConnection records a refusal. The
 * refusal is tied to the connection signature in the status and survives a failed check.
 * Interactive requests ignore it, and it is cleared once the adapter is absent or no longer
 * enabled.
 */
using MediaBridge.Services;
using Xunit;

namespace MediaBridge.Tests;

public class AppleNetworkPromptPolicyTests
{
    private static AppleNetworkProtectionStatus Enabled(string signature) => new(true, true, true, "", signature);

    /// <summary>
    /// Returns a policy that saw the signature, offered once and was then refused, so each test
    /// starts from an active refusal.
    /// </summary>
    private static AppleNetworkPromptPolicy RefusedOn(string signature)
    {
        var policy = new AppleNetworkPromptPolicy();
        policy.Observe(Enabled(signature));
        Assert.True(policy.ShouldOffer(Enabled(signature), interactive: false));
        policy.SuppressForCurrentConnection();
        return policy;
    }

    [Fact]
    public void RefusalLastsForOneConnectionSignature()
    {
        var policy = RefusedOn("{A}");
        policy.Observe(Enabled("{A}"));
        Assert.False(policy.ShouldOffer(Enabled("{A}"), interactive: false));

        // A different signature, here with a second connection, counts as a new connection and
        // lifts the refusal.
        policy.Observe(Enabled("{A},{B}"));
        Assert.True(policy.ShouldOffer(Enabled("{A},{B}"), interactive: false));
    }

    [Fact]
    public void FailedCheckChangesNothingAndOffersNothing()
    {
        var failed = new AppleNetworkProtectionStatus(false, false, false, "");
        var policy = RefusedOn("{A}");
        policy.Observe(failed);
        Assert.False(policy.ShouldOffer(failed, interactive: true));
        // The failed check did not clear the refusal, so the unchanged signature is still not
        // offered.
        policy.Observe(Enabled("{A}"));
        Assert.False(policy.ShouldOffer(Enabled("{A}"), interactive: false));
    }

    [Fact]
    public void InteractiveRequestIgnoresRefusal()
    {
        var policy = RefusedOn("{A}");
        Assert.True(policy.ShouldOffer(Enabled("{A}"), interactive: true));
    }

    [Theory]
    [InlineData(false, "")]
    [InlineData(true, "{A}")]
    public void AdapterGoneOrDisabledClearsRefusal(bool present, string signature)
    {
        // Both rows are successful checks: one with no adapter and no signature, one with the
        // adapter present but not enabled.
        var gone = new AppleNetworkProtectionStatus(true, present, false, "", signature);
        var policy = RefusedOn("{A}");
        policy.Observe(gone);
        Assert.False(policy.ShouldOffer(gone, interactive: true));
        policy.Observe(Enabled("{A}"));
        Assert.True(policy.ShouldOffer(Enabled("{A}"), interactive: false));
    }
}
