/*
 * Immutable value giving how many items a gallery scan has found.
 */
namespace MediaBridge.Models;

public sealed record GalleryScanProgress(uint FoundCount);
