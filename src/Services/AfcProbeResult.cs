namespace MediaBridge.Services;

/// <summary>
/// The answer to a probe over a set of device paths: whether any of them
/// exists and the reported size. A probe that carries an error is unknown
/// rather than negative.
/// </summary>
internal sealed record AfcProbeResult(
    bool Exists,
    string Size,
    string Error = "",
    string RemainingPaths = "")
{
    /// <summary>
    /// An empty or null error means the probe answered, so Exists can be trusted either way.
    /// </summary>
    internal bool IsKnown => string.IsNullOrEmpty(Error);
}
