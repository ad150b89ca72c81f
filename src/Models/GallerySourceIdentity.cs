/*
 * Immutable record pairing a source file with its original name, size and capture dates.
 */
namespace MediaBridge.Models;

internal sealed record GallerySourceIdentity(
    string SourceFileName,
    string OriginalFileName,
    ulong OriginalFileSize,
    DateTimeOffset[] CaptureDates,
    bool IsAmbiguous = false);
