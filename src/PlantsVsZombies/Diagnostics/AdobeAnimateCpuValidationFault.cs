namespace PlantsVsZombies.Diagnostics;

/// <summary>
/// A fault the CPU validation injects on purpose; None validates as is.
/// </summary>
internal enum AdobeAnimateCpuValidationFault
{
    None,
}
