/*
 * Records pair untyped shell objects with their names and containing folders; ResolvedTarget links
 * a worker request to its target and a list of trace strings.
 */
using System;
using System.Collections.Generic;

namespace MediaBridge.Services;

internal static partial class ShellDeleteWorker
{
    internal sealed record ShellTarget(object Item, string Name, string FolderName, object Folder)
    {
        /// <summary>
        /// Kind is not stored: each read calls GetIsFolder on Item, so it follows the item's
        /// current state.
        /// </summary>
        internal ShellTargetKind Kind => GetIsFolder(Item) ? ShellTargetKind.Folder : ShellTargetKind.File;
    }
    internal enum ShellTargetKind { File, Folder }
    internal sealed record ShellFolder(string Name, object Folder);
    internal sealed record ShellIdentityTarget(object Item, string Name, ShellFolder Folder, DateTimeOffset ModifiedUtc, ulong? Size);
    private sealed record ResolvedTarget(ShellDeleteWorkerItemRequest Item, ShellTarget Target, IReadOnlyList<string> Trace)
    {
        /// <summary>
        /// Forwards to Target.Kind so callers need not reach into Target.
        /// </summary>
        internal ShellTargetKind Kind => Target.Kind;
    }
}
