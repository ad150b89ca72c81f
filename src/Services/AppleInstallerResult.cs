namespace MediaBridge.Services;

/// <summary>Результат запуска установщика поддержки Apple.</summary>
public sealed record AppleInstallerResult(
    bool Success,
    bool Canceled,
    int ExitCode,
    string Message);
