namespace MediaBridge.Services;

/// <summary>Состояние bundled-поддержки Apple после необходимой проверки.</summary>
public sealed record AppleMobileDeviceSupportStatus(
    bool IsInstalled,
    string InstalledVersion,
    bool IsInstallerAvailable,
    string BundledVersion,
    string BundledInstallerFileName,
    bool IsUpdateAvailable);
