/*
 * Represents one media file on the device and can stand for a whole asset made of several files,
 * such as a photo with its video or edits sidecar. The file kind is fixed from the extension at
 * construction, and the kind flags, live-photo detection and total size are all read from the
 * asset file list. Selection, keyboard focus and thumbnail state raise change notifications only
 * when their value really changes, which month groups rely on to keep their tri-state selection
 * current.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace MediaBridge.Models
{
    public sealed class GalleryMediaItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isGalleryKeyboardCurrent;
        private System.Windows.Media.ImageSource? _thumbnail;
        private bool _isThumbnailLoading;
        private readonly string _kindKey;
        /// <summary>
        /// Files making up this asset; it always contains at least one entry and defaults to this
        /// item alone.
        /// </summary>
        private IReadOnlyList<GalleryMediaItem> _assetFiles;
        private static readonly HashSet<string> ImageExtensions = new(
            [".jpg", ".jpeg", ".heic", ".heif", ".png", ".dng", ".gif", ".tif", ".tiff"],
            StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> VideoExtensions = new(
            [".mov", ".mp4", ".m4v", ".avi"],
            StringComparer.OrdinalIgnoreCase);

        public GalleryMediaItem(string devicePath, ulong sizeInBytes, DateTimeOffset date)
        {
            DevicePath = devicePath;
            Name = System.IO.Path.GetFileName(devicePath);
            SizeInBytes = sizeInBytes;
            Date = date;
            _assetFiles = [this];

            // The extension is lowercased only for the literal ".aae" case; the two sets already
            // ignore case.
            var extension = System.IO.Path.GetExtension(Name).ToLowerInvariant();
            _kindKey = extension switch
            {
                _ when ImageExtensions.Contains(extension) => "KindPhoto",
                _ when VideoExtensions.Contains(extension) => "KindVideo",
                ".aae" => "KindEdits",
                _ => "KindFile"
            };
        }

        public string DevicePath { get; }
        internal GallerySourceIdentity? SourceIdentity { get; set; }

        /// <summary>
        /// Uses the case-insensitive sets directly, so "IMG.JPG" and "img.jpg" are both accepted.
        /// </summary>
        internal static bool IsSupportedAssetFile(string path)
        {
            var extension = System.IO.Path.GetExtension(path);
            return ImageExtensions.Contains(extension)
                || VideoExtensions.Contains(extension)
                || extension.Equals(".aae", StringComparison.OrdinalIgnoreCase);
        }

        public string Name { get; }

        public string Kind => IsLivePhoto ? Localization.LocalizationService.Get("KindLivePhoto") : Localization.LocalizationService.Get(_kindKey);
        public bool IsPhoto => _kindKey == "KindPhoto";
        public bool IsVideo => _kindKey == "KindVideo";
        public bool IsSidecar => _kindKey == "KindEdits";
        /// <summary>
        /// A photo counts as a live photo only when one of its asset files is a video.
        /// </summary>
        public bool IsLivePhoto => IsPhoto && _assetFiles.Any(item => item.IsVideo);

        public ulong SizeInBytes { get; }
        /// <summary>
        /// Sums every file in the asset, so a photo grouped with its video reports both sizes
        /// together.
        /// </summary>
        public ulong TotalSizeInBytes => _assetFiles.Aggregate(0UL, (sum, item) => sum + item.SizeInBytes);
        public DateTimeOffset Date { get; }
        public GalleryMonthGroup? MonthGroup { get; internal set; }
        public IReadOnlyList<GalleryMediaItem> AssetFiles
        {
            get => _assetFiles;
            internal set
            {
                // An empty list is replaced by this item alone, keeping the at-least-one-file
                // rule; the derived properties that read the list are then announced.
                _assetFiles = value.Count == 0 ? [this] : value;
                OnPropertyChanged(nameof(Kind));
                OnPropertyChanged(nameof(IsLivePhoto));
                OnPropertyChanged(nameof(TotalSizeInBytes));
                OnPropertyChanged(nameof(FormattedSize));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The equality guard keeps month groups from recounting their selection when
                // nothing changed.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsGalleryKeyboardCurrent
        {
            get => _isGalleryKeyboardCurrent;
            internal set
            {
                if (_isGalleryKeyboardCurrent == value)
                {
                    return;
                }

                _isGalleryKeyboardCurrent = value;
                OnPropertyChanged(nameof(IsGalleryKeyboardCurrent));
            }
        }

        public System.Windows.Media.ImageSource? Thumbnail
        {
            get => _thumbnail;
            internal set
            {
                if (ReferenceEquals(_thumbnail, value))
                {
                    return;
                }

                _thumbnail = value;
                OnPropertyChanged(nameof(Thumbnail));
            }
        }

        public bool IsThumbnailLoading
        {
            get => _isThumbnailLoading;
            internal set
            {
                if (_isThumbnailLoading == value)
                {
                    return;
                }

                _isThumbnailLoading = value;
                OnPropertyChanged(nameof(IsThumbnailLoading));
            }
        }

        /// <summary>
        /// Plain flag without notification, so the UI is not told when it changes.
        /// </summary>
        public bool ThumbnailLoadAttempted { get; internal set; }
        /// <summary>
        /// Videos get a localized label; other files show their uppercased extension, so
        /// "IMG_1.heic" gives "HEIC", and a file without an extension falls back to Kind.
        /// </summary>
        public string ThumbnailLabel =>
            IsVideo ? Localization.LocalizationService.Get("VideoThumbnail") :
            System.IO.Path.GetExtension(Name).TrimStart('.') is var extension && !string.IsNullOrWhiteSpace(extension) ? extension.ToUpperInvariant() : Kind;

        public string FormattedSize => FormatBytes(TotalSizeInBytes);
        public string FormattedDate => Date.ToString(Localization.LocalizationService.Get("DateFormat"), Localization.LocalizationService.CurrentCulture);

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises change notifications for every property whose text depends on the current
        /// language or culture, so bindings re-read them after a language switch.
        /// </summary>
        internal void RefreshLocalization()
        {
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(ThumbnailLabel));
            OnPropertyChanged(nameof(FormattedSize));
            OnPropertyChanged(nameof(FormattedDate));
        }

        internal static string FormatBytes(ulong bytes)
            => Localization.LocalizationService.FormatBytes(bytes);

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
