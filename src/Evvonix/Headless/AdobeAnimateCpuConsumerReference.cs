/*
 * Groups two paths, a consumer kind, renderer and evidence text into an immutable record compared
 * by value.
 */
using Evvonix.Core;
using static Evvonix.Core.ResourceProvisioningAnalyzerFinding;

namespace Evvonix.Headless;

internal sealed record AdobeAnimateCpuConsumerReference(
    string EvidencePath,
    string ResourcePath,
    AdobeAnimateConsumerKind Kind,
    string Renderer,
    string Evidence);
