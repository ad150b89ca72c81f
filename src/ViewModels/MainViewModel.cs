using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using MediaBridge.Localization;
using MediaBridge.Models;
using MediaBridge.Services;

namespace MediaBridge.ViewModels;

/// <summary>
/// State of the main window: the connected device, its gallery, the selection and the runs that
/// export, move or delete it. Dialogs are owned by the window passed in.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Window _owner;
    private readonly DispatcherTimer _devicePoll;
    private readonly AppleMobileDeviceSupportService _appleSupport = new();
    private readonly AppleNetworkProtectionService _network = new();
    private readonly AppleNetworkPromptPolicy _networkPolicy = new();
    private readonly ShellMediaDeletionService _deletion = new(
        ShellDeleteWorkerTransport.RunAsync,
        DeletionFileVerifier.CreateNative(),
        readCatalog: PhotosCatalogReader.ReadAsync);
    /// <summary>
    /// One photo thumbnail read at a time: each read opens its own AFC session, and tiles shown
    /// together would otherwise open them all at once.
    /// </summary>
    private readonly SemaphoreSlim _photoThumbnailGate = new(1);
    private AppleDeviceInfo? _device;
    private string _deviceMessage = string.Empty;
    private bool _isPolling;
    private CancellationTokenSource? _scanCancellation;
    private CancellationTokenSource? _runCancellation;
    private VideoThumbnailClient? _videoThumbnails;
    private uint _foundCount;
    private bool _isScanning;
    private bool _isRunning;
    private GalleryDeleteProgress? _runProgress;
    private int _selectedCount;
    private ulong _selectedBytes;
    private string _message = string.Empty;
    private bool _isTileView;
    /// <summary>
    /// Starts at 1 so Chunk gets a positive size before the first size change.
    /// </summary>
    private int _tileColumns = 1;
    private string _appleSupportMessage = string.Empty;
    private bool _canInstallAppleSupport;

    public MainViewModel(Window owner)
    {
        _owner = owner;
        // A tick that comes while a poll still runs is dropped by _isPolling.
        _devicePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _devicePoll.Tick += async (_, _) => await PollDeviceAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The device's assets, newest first; the list view shows them grouped by month.
    /// </summary>
    internal GalleryMediaItem[] Items { get; private set; } = [];
    public ICollectionView? GalleryView { get; private set; }
    public IReadOnlyList<GalleryTileRow> TileRows { get; private set; } = [];
    internal GalleryKeyboardCursor Cursor { get; } = new();

    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new(LocalizationService.RussianLanguageCode, "Русский"),
        new(LocalizationService.EnglishLanguageCode, "English"),
        new(LocalizationService.ThaiLanguageCode, "ไทย"),
        new(LocalizationService.IndonesianLanguageCode, "Bahasa Indonesia"),
        new(LocalizationService.GermanLanguageCode, "Deutsch"),
        new(LocalizationService.FrenchLanguageCode, "Français"),
        new(LocalizationService.SpanishLanguageCode, "Español"),
        new(LocalizationService.ChineseLanguageCode, "中文"),
        new(LocalizationService.JapaneseLanguageCode, "日本語"),
        new(LocalizationService.ArmenianLanguageCode, "Հայերեն"),
        new(LocalizationService.GeorgianLanguageCode, "ქართული"),
        new(LocalizationService.AzerbaijaniLanguageCode, "Azərbaycan dili")
    ];

    public LanguageOption? SelectedLanguage
    {
        // Null when the current language code is not in the list.
        get => Languages.FirstOrDefault(language => language.Code == LocalizationService.CurrentLanguageCode);
        set
        {
            // A null choice or a failed switch changes nothing and raises nothing.
            if (value is null || !LocalizationService.SetLanguage(value.Code))
                return;
            // Resource references follow the swap by themselves; culture-bound text built in code
            // is raised again.
            foreach (var item in Items)
                item.RefreshLocalization();
            foreach (var group in Items.Select(item => item.MonthGroup).OfType<GalleryMonthGroup>().Distinct())
                group.RefreshLocalization();
            // Every getter may hold localized text, so all bindings are raised.
            OnPropertyChanged(null);
        }
    }

    public bool HasDevice => _device is not null;
    public string DeviceTitle => _device?.DisplayName ?? LocalizationService.Get("NoDeviceTitle");
    public string DeviceDetails => _device?.Details ?? (_deviceMessage.Length > 0 ? _deviceMessage : LocalizationService.Get("NoDeviceHint"));
    public string DeviceTechnicalDetails => _device?.TechnicalDetails ?? string.Empty;

    public bool IsTileView
    {
        get => _isTileView;
        set => SetField(ref _isTileView, value);
    }

    public bool IsRunning => _isRunning;
    /// <summary>
    /// False during a scan or a run, so no run starts over a gallery being replaced and no second
    /// run starts.
    /// </summary>
    public bool CanTransfer => _device is not null && _selectedCount > 0 && !_isRunning && !_isScanning;
    public double RunPercentage => _runProgress?.Percentage ?? 0;

    public string StatusText
    {
        get
        {
            if (_isRunning && _runProgress is { } progress)
                return LocalizationService.Format("RunProgress", progress.ProcessedFiles, progress.TotalFiles,
                    LocalizationService.FormatBytes(progress.ProcessedBytes), LocalizationService.FormatBytes(progress.TotalBytes),
                    progress.CurrentFileName);
            if (_isScanning)
                return LocalizationService.Format("ScanProgress", _foundCount);
            return LocalizationService.Format("SelectedSummary", _selectedCount, LocalizationService.FormatBytes(_selectedBytes));
        }
    }

    /// <summary>
    /// The last outcome to tell: a scan failure, a run failure or the Apple network state.
    /// </summary>
    public string Message
    {
        get => _message;
        private set => SetField(ref _message, value);
    }

    public string AppleSupportMessage
    {
        get => _appleSupportMessage;
        private set
        {
            SetField(ref _appleSupportMessage, value);
            OnPropertyChanged(nameof(IsAppleSupportBannerVisible));
        }
    }

    public bool IsAppleSupportBannerVisible => _appleSupportMessage.Length > 0;

    public bool CanInstallAppleSupport
    {
        get => _canInstallAppleSupport;
        private set => SetField(ref _canInstallAppleSupport, value);
    }

    internal async Task StartAsync()
    {
        _devicePoll.Start();
        // The timer is already running here, so its first tick may overlap this poll; the
        // _isPolling flag drops that tick.
        await Task.WhenAll(PollDeviceAsync(), CheckAppleSupportAsync());
    }

    /// <summary>
    /// Takes the first USB device; a failure of the device library is shown in the device area.
    /// </summary>
    private async Task PollDeviceAsync()
    {
        // A tick that comes while the previous one still runs is dropped.
        if (_isPolling)
            return;
        _isPolling = true;
        try
        {
            string? udid;
            try
            {
                // Only the first USB device is taken; the library call runs off the UI thread.
                udid = (await Task.Run(AfcNative.GetUsbDeviceUdids)).FirstOrDefault();
                // A successful call clears an earlier library error.
                _deviceMessage = string.Empty;
            }
            catch (Exception exception)
            {
                udid = null;
                _deviceMessage = exception.Message;
            }

            // Same device, or still none: only the details are raised, since the error message may
            // have changed.
            if (udid == _device?.Udid)
            {
                OnPropertyChanged(nameof(DeviceDetails));
                return;
            }

            // A changed UDID means the device left or was replaced, so the old one is torn down
            // before the new one is read.
            Disconnect();
            if (udid is null)
                return;
            try
            {
                _device = await Task.Run(() => AfcNative.GetDeviceInfo(udid));
            }
            catch (Exception exception)
            {
                // _device stays null, so the next tick sees a different UDID and tries again.
                _deviceMessage = exception.Message;
                OnPropertyChanged(null);
                return;
            }

            _videoThumbnails = new VideoThumbnailClient(udid);
            OnPropertyChanged(null);
            // Not awaited, so polling goes on and sees the device leave while these run or ask.
            _ = ScanAsync();
            _ = CheckAppleSupportAsync();
            _ = CheckNetworkAsync(interactive: false);
        }
        finally
        {
            _isPolling = false;
        }
    }

    private void Disconnect()
    {
        // Cancelled so the running scan does not apply its result once the device is gone.
        _scanCancellation?.Cancel();
        _videoThumbnails?.Dispose();
        _videoThumbnails = null;
        _device = null;
        // The device's adapter is gone with it, so a refusal of the network offer ends here.
        _networkPolicy.Observe(new(true, false, false, string.Empty));
        SetItems([]);
        OnPropertyChanged(null);
    }

    internal async Task ScanAsync()
    {
        if (_device is not { } device)
            return;
        // A new scan cancels one still running.
        _scanCancellation?.Cancel();
        // The finally block clears the field before this source is disposed, so Disconnect,
        // Dispose and a newer scan never cancel a disposed source.
        using var cancellation = _scanCancellation = new CancellationTokenSource();
        _isScanning = true;
        _foundCount = 0;
        // The old gallery is cleared at once so none of its items stays selectable while scanning.
        SetItems([]);
        Message = string.Empty;
        OnPropertyChanged(null);
        try
        {
            var progress = new Progress<GalleryScanProgress>(value =>
            {
                _foundCount = value.FoundCount;
                OnPropertyChanged(nameof(StatusText));
            });
            var items = await GalleryScanService.ScanAsync(device.Udid, progress, cancellation.Token);
            // A scan cancelled after the service returned still drops its result.
            if (!cancellation.IsCancellationRequested)
                SetItems(items);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Message = LocalizationService.Format("ScanFailed", exception.GetBaseException().Message);
        }
        finally
        {
            // A newer scan owns the state once this one was replaced.
            if (ReferenceEquals(_scanCancellation, cancellation))
            {
                _scanCancellation = null;
                _isScanning = false;
                OnPropertyChanged(null);
            }
        }
    }

    private void SetItems(IReadOnlyList<GalleryMediaItem> items)
    {
        foreach (var item in Items)
            item.PropertyChanged -= Item_PropertyChanged;
        // The cursor may point into the old array, so it is cleared first.
        Cursor.SetCurrent(null);
        Items = items.ToArray();
        foreach (var item in Items)
            item.PropertyChanged += Item_PropertyChanged;
        // A new view per scan is cheaper than filling a grouped view one item at a time.
        var view = new ListCollectionView(Items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(GalleryMediaItem.MonthGroup)));
        GalleryView = view;
        OnPropertyChanged(nameof(GalleryView));
        // Counts are taken from the new items since they may arrive selected; from here on
        // Item_PropertyChanged keeps them.
        _selectedCount = items.Count(item => item.IsSelected);
        _selectedBytes = items.Where(item => item.IsSelected).Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);
        RebuildTileRows();
        OnSelectionChanged();
    }

    /// <summary>
    /// Keeps the selected count and size in step one item at a time, so selecting a whole month
    /// does not recount the gallery for each of its items.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The counters stay right only if IsSelected is raised once per real change; a repeated
        // raise with the same value would count the item twice.
        if (e.PropertyName != nameof(GalleryMediaItem.IsSelected) || sender is not GalleryMediaItem item)
            return;
        if (item.IsSelected)
        {
            _selectedCount++;
            _selectedBytes += item.TotalSizeInBytes;
        }
        else
        {
            _selectedCount--;
            _selectedBytes -= item.TotalSizeInBytes;
        }
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanTransfer));
    }

    internal int TileColumns
    {
        get => _tileColumns;
        set
        {
            // A window narrower than one tile still gets one column, since Chunk needs a positive
            // size.
            value = Math.Max(1, value);
            if (_tileColumns == value)
                return;
            _tileColumns = value;
            RebuildTileRows();
        }
    }

    private void RebuildTileRows()
    {
        // E.g. 23 items in 5 columns give rows of 5, 5, 5, 5 and 3.
        TileRows = Items.Chunk(_tileColumns).Select(row => new GalleryTileRow(row)).ToArray();
        OnPropertyChanged(nameof(TileRows));
    }

    /// <summary>
    /// Called for tiles being shown. A photo's thumbnail is read over AFC off the UI thread; a
    /// video's comes from the video thumbnail worker. A failure leaves the label.
    /// </summary>
    internal async void RequestThumbnail(GalleryMediaItem item)
    {
        if (item.IsVideo)
        {
            // Videos skip the attempt flag; with no device connected there is no client and
            // nothing is asked.
            _videoThumbnails?.Request(item);
            return;
        }
        if (!item.IsPhoto || item.ThumbnailLoadAttempted || _device is not { } device)
            return;
        // A photo is tried once per item, whether the read succeeds or fails.
        item.ThumbnailLoadAttempted = true;
        item.IsThumbnailLoading = true;
        try
        {
            // The session, copy and decode run on a pool thread; the assignment happens back on
            // the UI thread after the await.
            item.Thumbnail = await Task.Run(async () =>
            {
                await _photoThumbnailGate.WaitAsync();
                try
                {
                    using var session = AfcNative.OpenSession(device.Udid);
                    using var data = new MemoryStream();
                    session.CopyFileTo(item.DevicePath, data, null, CancellationToken.None);
                    return VideoThumbnailClient.Decode(data.ToArray());
                }
                finally
                {
                    _photoThumbnailGate.Release();
                }
            });
        }
        catch (Exception)
        {
        }
        finally
        {
            item.IsThumbnailLoading = false;
        }
    }

    /// <summary>
    /// Export copies the selection to a folder; Move exports, then offers to delete what was
    /// fully exported; Delete asks first. Every run ends in a journal and the report.
    /// </summary>
    internal async Task RunAsync(GalleryTransferOperation operation)
    {
        if (!CanTransfer || _device is not { } device)
            return;
        // The selection is taken before the dialogs, so changes made while they are open do not
        // alter this run.
        var selected = Items.Where(item => item.IsSelected).ToArray();
        var selectedBytes = selected.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes);
        string? destination = null;
        if (operation == GalleryTransferOperation.Delete)
        {
            if (new DeleteConfirmationWindow(selected.Length, selectedBytes, selected.Any(DeletionPlan.ContainsPng)) { Owner = _owner }.ShowDialog() != true)
                return;
        }
        else
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = LocalizationService.Get("ExportFolderTitle") };
            if (dialog.ShowDialog(_owner) != true)
                return;
            destination = dialog.FolderName;
        }

        // The finally block clears the field before this source is disposed, so CancelRun after
        // the run finds nothing to cancel.
        using var cancellation = _runCancellation = new CancellationTokenSource();
        _isRunning = true;
        _runProgress = null;
        Message = string.Empty;
        OnPropertyChanged(null);
        // Start time for the journal; the Stopwatch measures the duration regardless of clock
        // changes.
        var startedAt = DateTimeOffset.Now;
        var timer = Stopwatch.StartNew();
        var progress = new Progress<GalleryDeleteProgress>(value =>
        {
            _runProgress = value;
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(RunPercentage));
        });
        GalleryDeleteResult? deleteResult = null;
        try
        {
            // Delete skips export; an empty, uncancelled export result lets the journal take both
            // kinds of run alike.
            var exportResult = destination is null
                ? new GalleryExportResult([], [], [], TimeSpan.Zero, string.Empty, false)
                : await GalleryExportService.ExportAsync(device.Udid, selected, destination, progress, cancellation.Token);
            var deleteConfirmed = operation == GalleryTransferOperation.Delete;
            // Delete was confirmed before the run; otherwise MoveDeletionPolicy picks from the
            // export result which assets may go.
            IReadOnlyList<GalleryMediaItem> deletable = deleteConfirmed
                ? selected
                : MoveDeletionPolicy.GetDeletableAssets(operation, selected, exportResult, cancellation.Token);
            // Move asks only now, after export, with the count and size of what would be deleted.
            if (!deleteConfirmed && deletable.Count > 0)
            {
                deleteConfirmed = Confirm(
                    LocalizationService.Get("MoveDeleteTitle"),
                    LocalizationService.Format("MoveDeleteQuestion", deletable.Count,
                        LocalizationService.FormatBytes(deletable.Aggregate(0UL, (sum, item) => sum + item.TotalSizeInBytes))));
            }
            if (deleteConfirmed)
                deleteResult = await _deletion.DeleteMediaAsync(device, deletable, progress, cancellation.Token);

            List<string> warnings = [];
            // A cancelled export or deletion still ends in a journal and report, carrying the
            // warning.
            if (exportResult.WasCanceled || deleteResult?.WasCanceled == true)
                warnings.Add(LocalizationService.Get("RunCanceledWarning"));
            var report = OperationJournalService.Create(operation, device, selected.Length, selectedBytes, exportResult,
                deleteConfirmed, deleteResult, startedAt, timer.Elapsed, warnings);
            // Inside the try so a failure while building or showing the report lands in Message.
            new ExportReportWindow(report) { Owner = _owner }.ShowDialog();
        }
        catch (Exception exception)
        {
            Message = LocalizationService.Format("RunFailed", exception.GetBaseException().Message);
        }
        finally
        {
            _runCancellation = null;
            _isRunning = false;
            OnPropertyChanged(null);
        }

        // Deleted assets leave the device, so the gallery is read again.
        if (deleteResult is { DeletedFiles: > 0 })
            await ScanAsync();
    }

    /// <summary>
    /// Does nothing when no run is going.
    /// </summary>
    internal void CancelRun() => _runCancellation?.Cancel();

    /// <summary>
    /// Shows the banner when Apple Mobile Device Support is missing or outdated: a bundled installer
    /// is verified first and then offered.
    /// </summary>
    private async Task CheckAppleSupportAsync()
    {
        try
        {
            var status = await Task.Run(_appleSupport.GetStatus);
            if (status.IsInstalled && !status.IsUpdateAvailable)
            {
                AppleSupportMessage = string.Empty;
                CanInstallAppleSupport = false;
                return;
            }
            if (!status.IsInstallerAvailable)
            {
                AppleSupportMessage = LocalizationService.Get("AppleSupportMissingNoInstaller");
                CanInstallAppleSupport = false;
                return;
            }
            // The bundled installer is checked before Install is offered; a failed check shows its
            // message without the button.
            var check = await _appleSupport.CheckInstallerAsync();
            CanInstallAppleSupport = check.Success;
            AppleSupportMessage = !check.Success
                ? check.Message
                : status.IsInstalled
                    ? LocalizationService.Format("AppleSupportUpdateAvailable", status.InstalledVersion, status.BundledVersion)
                    : LocalizationService.Format("AppleSupportMissing", status.BundledVersion);
        }
        catch (Exception exception)
        {
            AppleSupportMessage = exception.Message;
            CanInstallAppleSupport = false;
        }
    }

    internal async Task InstallAppleSupportAsync()
    {
        // The button stays off while the installer runs.
        CanInstallAppleSupport = false;
        var result = await _appleSupport.InstallAsync();
        AppleSupportMessage = result.Message;
        if (result.Success)
            await CheckAppleSupportAsync();
        else
            CanInstallAppleSupport = result.Canceled;
    }

    /// <summary>
    /// On connect the offer to turn Apple's USB network adapter off honours an earlier refusal for
    /// the same connection; the window command asks regardless and can turn it back on.
    /// </summary>
    internal async Task CheckNetworkAsync(bool interactive)
    {
        try
        {
            var status = await _network.CheckAsync();
            // Observed before deciding, so a new connection or a gone adapter can clear an earlier
            // refusal.
            _networkPolicy.Observe(status);
            if (_networkPolicy.ShouldOffer(status, interactive))
            {
                if (Confirm(LocalizationService.Get("NetworkProtectionTitle"), LocalizationService.Get("NetworkDisableQuestion")))
                    Message = LocalizationService.Get(await _network.DisableAppleEthernetAsync() ? "NetworkAdapterDisabled" : "NetworkChangeFailed");
                else
                    _networkPolicy.SuppressForCurrentConnection();
            }
            else if (interactive && status.CheckSucceeded && status.IsAppleEthernetPresent && !status.IsAppleEthernetEnabled)
            {
                if (Confirm(LocalizationService.Get("NetworkProtectionTitle"), LocalizationService.Get("NetworkEnableQuestion")))
                    Message = LocalizationService.Get(await _network.EnableAppleEthernetAsync() ? "NetworkAdapterReenabled" : "NetworkChangeFailed");
            }
            else
            {
                Message = status.Message;
            }
        }
        catch (Exception exception)
        {
            Message = exception.Message;
        }
    }

    private bool Confirm(string title, string message) =>
        new ConfirmationWindow(title, message, isWarning: true) { Owner = _owner }.ShowDialog() == true;

    public void Dispose()
    {
        // The timer stops first so no new poll starts while the rest is torn down.
        _devicePoll.Stop();
        _runCancellation?.Cancel();
        _scanCancellation?.Cancel();
        _videoThumbnails?.Dispose();
        _videoThumbnails = null;
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// A null name tells bindings that every property may have changed.
    /// </summary>
    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed record LanguageOption(string Code, string NativeName);
