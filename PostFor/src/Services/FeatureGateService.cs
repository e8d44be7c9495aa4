/*
 * Reports every feature as enabled and supplies one fixed message for blocked-feature prompts.
 */
using PostFor.Models;

namespace PostFor.Services;

public sealed class FeatureGateService
{
    public bool IsEnabled(PostForFeature feature) => true;

    public string GetBlockedMessage(PostForFeature feature) => "Esta función está incluida gratuitamente en PostFor.";
}
