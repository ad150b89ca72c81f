namespace MediaBridge.Services;

/// <summary>
/// Решает, предлагать ли отключение Apple ncm. Отказ пользователя действует только
/// для текущего подключения и сбрасывается при смене подписи подключения.
/// </summary>
public sealed class AppleNetworkPromptPolicy
{
    private bool _suppressed;
    private string _connectionSignature = string.Empty;

    public void Observe(AppleNetworkProtectionStatus status)
    {
        // A failed check carries no reliable signature, so it must not reset the connection state
        // or the refusal.
        if (!status.CheckSucceeded)
            return;

        // A new connection signature starts a new connection, so an earlier refusal no longer
        // applies.
        if (!string.Equals(_connectionSignature, status.ConnectionSignature, StringComparison.Ordinal))
        {
            _suppressed = false;
            _connectionSignature = status.ConnectionSignature;
        }

        // Once the adapter is gone or disabled, a later re-enable is offered again even on the
        // same signature.
        if (!status.IsAppleEthernetPresent || !status.IsAppleEthernetEnabled)
            _suppressed = false;
    }

    /// <summary>
    /// An interactive request ignores the refusal; only automatic offers honour it.
    /// </summary>
    public bool ShouldOffer(AppleNetworkProtectionStatus status, bool interactive)
        => status.CheckSucceeded
           && status.IsAppleEthernetPresent
           && status.IsAppleEthernetEnabled
           && (interactive || !_suppressed);

    public void SuppressForCurrentConnection() => _suppressed = true;
}
