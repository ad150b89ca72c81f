namespace MediaBridge.Services;

/// <summary>Проверенное состояние Apple ncm; CheckSucceeded=false означает, что UI не должен показывать выбор.</summary>
public sealed record AppleNetworkProtectionStatus(
    bool CheckSucceeded,
    bool IsAppleEthernetPresent,
    bool IsAppleEthernetEnabled,
    string Message,
    // Подпись подключения: позволяет отличить новое подключение от прежнего.
    string ConnectionSignature = "");
