/*
 * Groups gallery items of one calendar month and keeps a tri-state selection in sync with them in
 * both directions. The constructor links each item back to the group and listens to its change
 * events; setting IsSelected pushes the value down to every item, while item changes are counted
 * back up into the group's state. Name and summary texts are built from the current culture and
 * language and are rebuilt on request.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MediaBridge.Models
{
    public sealed class GalleryMonthGroup : INotifyPropertyChanged
    {
        private readonly IReadOnlyList<GalleryMediaItem> _items;
        private readonly int _year;
        private readonly int _month;
        private bool _isExpanded = true;
        /// <summary>
        /// False when no item is selected, true when all are, and null when only some are.
        /// </summary>
        private bool? _isSelected;
        /// <summary>
        /// Set while IsSelected writes to the items, so the per-item event does not recount the
        /// group once per item.
        /// </summary>
        private bool _isUpdatingItems;

        public GalleryMonthGroup(int year, int month, IReadOnlyList<GalleryMediaItem> items)
        {
            _year = year;
            _month = month;
            _items = items;
            DisplayName = string.Empty;
            Summary = string.Empty;
            // Fills the real name and summary; the empty strings above only give the properties a
            // value before this runs.
            RefreshLocalization();

            foreach (var item in items)
            {
                item.MonthGroup = this;
                item.PropertyChanged += Item_PropertyChanged;
            }

            // The items may already be selected, so the initial state is counted rather than
            // assumed.
            UpdateSelectionState();
        }

        public string DisplayName { get; private set; }
        public string Summary { get; private set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool? IsSelected
        {
            get => _isSelected;
            set
            {
                // Null is ignored, so only the items themselves can make the group mixed.
                if (value is null || _isSelected == value)
                {
                    return;
                }

                _isUpdatingItems = true;
                try
                {
                    foreach (var item in _items)
                    {
                        item.IsSelected = value.Value;
                    }
                }
                finally
                {
                    _isUpdatingItems = false;
                }

                // Recounts once after the bulk update instead of once per item.
                UpdateSelectionState();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        internal void RefreshLocalization()
        {
            DisplayName = FormatMonth(_year, _month);
            // Uses each item's total asset size, so files grouped into one asset are all included.
            var totalSize = _items.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);
            Summary = $"{FormatFileCount(_items.Count)} · {GalleryMediaItem.FormatBytes(totalSize)}";
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Summary));
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_isUpdatingItems && e.PropertyName == nameof(GalleryMediaItem.IsSelected))
            {
                UpdateSelectionState();
            }
        }

        private void UpdateSelectionState()
        {
            var selectedCount = _items.Count(item => item.IsSelected);
            // An empty group has zero selected items and so reads as false.
            bool? nextState = selectedCount == 0 ? false : selectedCount == _items.Count ? true : null;
            if (_isSelected == nextState)
            {
                return;
            }

            _isSelected = nextState;
            OnPropertyChanged(nameof(IsSelected));
        }

        private static string FormatMonth(int year, int month)
        {
            // Items dated January 1970, the Unix epoch, are labeled with the localized no-date
            // text instead of a month name.
            if (year == DateTimeOffset.UnixEpoch.Year && month == DateTimeOffset.UnixEpoch.Month)
            {
                return Localization.LocalizationService.Get("NoDate");
            }

            var culture = Localization.LocalizationService.CurrentCulture;
            var monthName = culture.DateTimeFormat.GetMonthName(month);
            return $"{culture.TextInfo.ToTitleCase(monthName)} {year}";
        }

        private static string FormatFileCount(int count)
        {
            var language = Localization.LocalizationService.CurrentLanguageCode;
            string noun;
            // Only Russian uses one-, few- and many-forms by the last digits; the other languages
            // need a singular and a plural at most.
            if (language != Localization.LocalizationService.RussianLanguageCode)
            {
                noun = Localization.LocalizationService.Get(count == 1 ? "FileCountOne" : "FileCountMany");
            }
            else
            {
                // For example 21 ends in 1 and takes the one-form, 23 takes the few-form, and 112
                // has a last-two-digit value of 12 and takes the many-form.
                var mod10 = count % 10;
                var mod100 = count % 100;
                noun = mod100 is >= 11 and <= 14
                    ? Localization.LocalizationService.Get("FileCountMany")
                    : mod10 switch
                    {
                        1 => Localization.LocalizationService.Get("FileCountOne"),
                        2 or 3 or 4 => Localization.LocalizationService.Get("FileCountFew"),
                        _ => Localization.LocalizationService.Get("FileCountMany")
                    };
            }

            // N0 prints the count with the culture's digit grouping and no decimals.
            return string.Format(Localization.LocalizationService.CurrentCulture, "{0:N0} {1}", count, noun);
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
