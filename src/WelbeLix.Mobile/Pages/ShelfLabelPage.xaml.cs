#if ANDROID
using Android.Views;
#endif
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;
using System.Collections.ObjectModel;
using System.Globalization;
#if ANDROID
using AWidgetEditText = Android.Widget.EditText;
#endif

namespace WelbeLix.Mobile.Pages;

/// <summary>
/// Shelf label page working with a scanner in keyboard/HID mode.
/// </summary>
public partial class ShelfLabelPage
{
    private readonly ApiClient _api;
    private readonly AppSession _session;
    private readonly IShelfLabelPrinter _printer;
    private readonly ObservableCollection<ShelfLabelItemDto> _items =
        new ObservableCollection<ShelfLabelItemDto>();
    private readonly List<ShelfLabelBatchDto> _recent =
        new List<ShelfLabelBatchDto>();

    private int? _editingId;
    private CancellationTokenSource? _scanDebounce;
    private bool _lookupInProgress;
    private string _lastAutoLookup = "";

    public ShelfLabelPage(
        ApiClient api,
        AppSession session,
        IShelfLabelPrinter printer)
    {
        InitializeComponent();

        _api = api;
        _session = session;
        _printer = printer;

        ItemsView.ItemsSource = _items;
        CompanyLabel.Text = "Company: " + _session.Company;
        BatchEntry.Text = NewBatchNumber();
        BarcodeView.Drawable = new BarcodeDrawable();

        BindingContext = this;

        BarcodeEntry.HandlerChanged += (_, __) =>
        {
            ConfigureScannerEntry();
        };
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();

        CompanyLabel.Text = "Company: " + _session.Company;
        UpdatePreview();

        ScannerStatusLabel.Text = "SCANNER READY • Keyboard/HID";
        FocusScannerEntry(350);
    }

    protected override void OnDisappearing()
    {
        _scanDebounce?.Cancel();
        base.OnDisappearing();
    }

    // =====================================================================
    // Scanner keyboard/HID setup
    // =====================================================================
    private void ConfigureScannerEntry()
    {
#if ANDROID
        // Keep the soft keyboard hidden so scanner input goes to the field.
        if (BarcodeEntry.Handler?.PlatformView is AWidgetEditText eText)
        {
            eText.ShowSoftInputOnFocus = false;
            eText.SetSelectAllOnFocus(false);
        }
#endif
    }

    private void FocusScannerEntry(int delayMs = 80)
    {
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(delayMs),
            () =>
            {
                BarcodeEntry.Focus();
                ConfigureScannerEntry();
                ScannerStatusLabel.Text = "SCANNER READY • Press hardware trigger";
            });
    }

    // =====================================================================
    // Navigation / actions
    // =====================================================================
    private async void BackClicked(object s, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private void NewBatchClicked(object s, EventArgs e)
    {
        BatchEntry.Text = NewBatchNumber();
        _items.Clear();
        UpdateSummary();
        ClearEditor();
        FocusScannerEntry();
    }

    // =====================================================================
    // Item lookup
    // =====================================================================
    private async void BarcodeCompleted(object s, EventArgs e)
    {
        _scanDebounce?.Cancel();
        await LookupAsync(fromScanner: true);
    }

    private async void FindClicked(object s, EventArgs e)
    {
        _scanDebounce?.Cancel();
        await LookupAsync(fromScanner: false);
    }

    private void FocusScannerClicked(object s, EventArgs e)
    {
        FocusScannerEntry();
    }

    private void BarcodeTextChanged(object s, TextChangedEventArgs e)
    {
        UpdatePreview();

        var value = e.NewTextValue?.Trim() ?? "";

        // Handles scanners configured with no Enter suffix after scan.
        // Ignores rapid manual typing because it waits for a short quiet period.
        if (string.IsNullOrWhiteSpace(value))
            return;

        _scanDebounce?.Cancel();
        _scanDebounce = new CancellationTokenSource();

        _ = AutoResolveAfterQuietPeriodAsync(value, _scanDebounce.Token);
    }

    private async Task AutoResolveAfterQuietPeriodAsync(
        string value,
        CancellationToken token)
    {
        try
        {
            // Quiet period of 180 ms: each new keystroke cancels the previous token, so only the
            // last value after input stops is resolved. A cancelled delay throws and ends up in
            // the catch below.
            await Task.Delay(180, token);

            // A lookup already running wins; this one is dropped rather than queued, so a value
            // changed during a lookup is not auto-resolved until the text changes again.
            if (token.IsCancellationRequested || _lookupInProgress)
                return;

            var currentValue = BarcodeEntry.Text?.Trim() ?? "";

            // The field may have changed after this task was scheduled; only resolve the exact
            // value the timer was started for.
            if (!string.Equals(value, currentValue, StringComparison.Ordinal))
                return;

            // Values shorter than 3 characters are treated as partial input and never
            // auto-resolved; Enter or Find still resolves them.
            if (currentValue.Length < 3)
                return;

            // Skips repeating an auto lookup for the same code, for example when a lookup rewrites
            // fields and the text event fires again. ClearEditor resets this so the same barcode
            // can be scanned for the next label.
            if (string.Equals(
                _lastAutoLookup,
                currentValue,
                StringComparison.Ordinal))
            {
                return;
            }

            _lastAutoLookup = currentValue;

            // The lookup writes to UI controls, so it must run on the main thread even though this
            // method continues after an await.
            await MainThread.InvokeOnMainThreadAsync(
                () => LookupAsync(fromScanner: true));
        }
        catch (OperationCanceledException)
        {
            // Ignore; newer scanner/keyboard input replaced this lookup.
        }
    }

    private void EditorChanged(object s, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private async Task LookupAsync(bool fromScanner = false)
    {
        var barcode = BarcodeEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(barcode))
        {
            SetStatus("Scan or enter a barcode.", false);
            FocusScannerEntry();
            return;
        }

        // Guard against overlapping lookups from Enter, Find and the debounce path; the flag is
        // cleared in finally even when the request throws.
        if (_lookupInProgress)
            return;

        _lookupInProgress = true;
        ScannerStatusLabel.Text = fromScanner
            ? "SCANNED • " + barcode
            : "LOOKING UP ITEM...";

        try
        {
            // RunBusy catches exceptions and shows the message. The earlier item is cleared first,
            // so a failed lookup leaves no other item's data under the new barcode.
            await RunBusy(async () =>
            {
                ItemEntry.Text = DescArEntry.Text = DescEnEntry.Text = PriceEntry.Text = "";

                var result = await _api.GetAsync<ShelfLabelLookupDto>(
                    "api/shelf-label/lookup" +
                    "?company=" + Uri.EscapeDataString(_session.Company) +
                    "&barcode=" + Uri.EscapeDataString(barcode));

                ItemEntry.Text = result.ItemId;
                DescArEntry.Text = result.DescriptionArabic;
                DescEnEntry.Text = result.DescriptionEnglish;
                // Invariant "0.00" keeps the decimal point a dot regardless of device culture, so
                // the invariant parse in BuildRequest and UpdatePreview reads it back.
                PriceEntry.Text = result.Price.ToString(
                    "0.00",
                    CultureInfo.InvariantCulture);
                CurrencyEntry.Text = result.CurrencyCode;
                // A fresh lookup always starts at one copy, discarding any count typed for the
                // previous item.
                CopiesEntry.Text = "1";

                SetStatus("Item loaded from Dynamics 365.", true);
                UpdatePreview();
            });
        }
        finally
        {
            _lookupInProgress = false;
            ScannerStatusLabel.Text = "SCANNER READY • Press hardware trigger";
        }
    }

    // =====================================================================
    // Batch item save/edit/delete
    // =====================================================================
    private async void SaveItemClicked(object s, EventArgs e)
    {
        var req = BuildRequest();

        if (req is null)
            return;

        // A set _editingId means the editor holds a saved row: PUT updates it, otherwise POST adds
        // a new one. Both reload the batch from the server so the list shows stored values.
        if (_editingId.HasValue)
        {
            await RunBusy(async () =>
            {
                await _api.PutAsync<ShelfLabelSaveRequest, ShelfLabelItemDto>(
                    $"api/shelf-label/items/{_editingId.Value}",
                    req);

                await ReloadBatchNoBusyAsync();
                ClearEditor();
                FocusScannerEntry();
                SetStatus("Shelf label updated.", true);
            });
        }
        else
        {
            await RunBusy(async () =>
            {
                await _api.PostAsync<ShelfLabelSaveRequest, ShelfLabelItemDto>(
                    "api/shelf-label/items",
                    req);

                await ReloadBatchNoBusyAsync();
                ClearEditor();
                FocusScannerEntry();
                SetStatus("Saved to shelf label batch.", true);
            });
        }
    }

    private async Task RunBusy(Func<Task> action)
    {
        Busy.IsVisible = true;
        Busy.IsRunning = true;
        SetStatus("", true);

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, false);
        }
        finally
        {
            Busy.IsRunning = false;
            Busy.IsVisible = false;
        }
    }

    private ShelfLabelSaveRequest? BuildRequest()
    {
        var batchNo = BatchEntry.Text?.Trim() ?? "";
        var barcode = BarcodeEntry.Text?.Trim() ?? "";
        var itemId = ItemEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(batchNo))
        {
            SetStatus("Batch number is required.", false);
            return null;
        }

        if (string.IsNullOrWhiteSpace(barcode) ||
            string.IsNullOrWhiteSpace(itemId))
        {
            SetStatus("Find an item before saving.", false);
            return null;
        }

        // Invariant culture is tried first, then the device culture, so both "12.50" and a locale
        // form like "12,50" are accepted. The invariant parse takes no thousands separator, so a
        // comma is left to the device culture: "1,250" reads as 1250 only where "," groups.
        if (!decimal.TryParse(
                PriceEntry.Text,
                NumberStyles.Any & ~NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var price) &&
            !decimal.TryParse(
                PriceEntry.Text,
                out price))
        {
            SetStatus("Enter a valid price.", false);
            return null;
        }

        // Unparseable or empty copies fall back to 1, and the clamp keeps the range 1..99 (e.g. 0
        // becomes 1, 150 becomes 99), matching MaxLength=2 on the field.
        if (!int.TryParse(CopiesEntry.Text, out var copies))
            copies = 1;

        copies = Math.Clamp(copies, 1, 99);

        return new ShelfLabelSaveRequest(
            _session.Company,
            batchNo,
            barcode,
            itemId,
            DescArEntry.Text ?? "",
            DescEnEntry.Text ?? "",
            price,
            CurrencyEntry.Text?.Trim() ?? "EGP",
            copies);
    }

    /// <summary>
    /// Runs inside a RunBusy caller, so it does not start its own busy state; with an empty batch
    /// number the list is left unchanged.
    /// </summary>
    private async Task ReloadBatchNoBusyAsync()
    {
        var batchNo = BatchEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(batchNo))
            return;

        var result = await _api.GetAsync<ShelfLabelBatchResultDto>(
            "api/shelf-label/batches/" +
            Uri.EscapeDataString(batchNo) +
            "?company=" +
            Uri.EscapeDataString(_session.Company));

        // The list is replaced, not merged, so it always mirrors the server's copy of the batch.
        _items.Clear();

        foreach (var item in result.Items)
            _items.Add(item);

        UpdateSummary();
    }

    private async void LoadBatchClicked(object s, EventArgs e)
    {
        await LoadBatchAsync();
    }

    private async Task LoadBatchAsync()
    {
        var batch = BatchEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(batch))
        {
            SetStatus("Enter a batch number.", false);
            return;
        }

        await RunBusy(async () =>
        {
            var result = await _api.GetAsync<ShelfLabelBatchResultDto>(
                "api/shelf-label/batches/" +
                Uri.EscapeDataString(batch) +
                "?company=" +
                Uri.EscapeDataString(_session.Company));

            _items.Clear();

            foreach (var item in result.Items)
                _items.Add(item);

            UpdateSummary();
            SetStatus($"Loaded {result.ItemCount} labels.", true);
        });
    }

    private async void RecentClicked(object s, EventArgs e)
    {
        await RunBusy(async () =>
        {
            var list = await _api.GetAsync<List<ShelfLabelBatchDto>>(
                "api/shelf-label/batches" +
                "?company=" + Uri.EscapeDataString(_session.Company) +
                "&top=20");

            _recent.Clear();
            _recent.AddRange(list);

            RecentPicker.ItemsSource = _recent
                .Select(x => $"{x.BatchNo}  ({x.ItemCount} items / {x.TotalCopies} copies)")
                .ToList();

            RecentPicker.IsVisible = true;

            // Selecting index 0 raises SelectedIndexChanged, which immediately loads the newest
            // batch.
            if (_recent.Count > 0)
                RecentPicker.SelectedIndex = 0;
        });
    }

    private async void RecentSelected(object s, EventArgs e)
    {
        // Also guards against the event fired while ItemsSource is replaced, when the index can be
        // -1 or refer to the old list.
        if (RecentPicker.SelectedIndex < 0 ||
            RecentPicker.SelectedIndex >= _recent.Count)
        {
            return;
        }

        BatchEntry.Text = _recent[RecentPicker.SelectedIndex].BatchNo;
        RecentPicker.IsVisible = false;
        await LoadBatchAsync();
    }

    private void EditItemClicked(object s, EventArgs e)
    {
        if (s is not Button button ||
            button.CommandParameter is not ShelfLabelItemDto item)
        {
            return;
        }

        // Editing can switch BatchEntry to the item's batch; the save then goes to that batch.
        _editingId = item.Id;
        BatchEntry.Text = item.BatchNo;
        // Setting the barcode text fires BarcodeTextChanged; marking it as already looked up keeps
        // the auto lookup from overwriting the loaded fields with ERP data.
        _lastAutoLookup = item.Barcode;
        BarcodeEntry.Text = item.Barcode;
        ItemEntry.Text = item.ItemId;
        DescArEntry.Text = item.DescriptionArabic;
        DescEnEntry.Text = item.DescriptionEnglish;
        PriceEntry.Text = item.Price.ToString(
            "0.00",
            CultureInfo.InvariantCulture);
        CurrencyEntry.Text = item.CurrencyCode;
        CopiesEntry.Text = item.Copies.ToString();

        SaveItemButton.Text = "UPDATE LABEL";
        CancelEditButton.IsVisible = true;
        UpdatePreview();
    }

    private void CancelEditClicked(object s, EventArgs e)
    {
        ClearEditor();
    }

    private async void DeleteItemClicked(object s, EventArgs e)
    {
        if (s is not Button button ||
            button.CommandParameter is not ShelfLabelItemDto item)
        {
            return;
        }

        if (!await DisplayAlert(
                "Delete label",
                $"Delete {item.ItemId} from batch?",
                "Delete",
                "Cancel"))
        {
            return;
        }

        await RunBusy(async () =>
        {
            await _api.DeleteAsync<ApiResult>(
                $"api/shelf-label/items/{item.Id}?company={Uri.EscapeDataString(_session.Company)}");

            // Reloads the whole batch by the number in BatchEntry, not the deleted item's batch.
            await LoadBatchAsync();
        });
    }

    private async void ClearBatchClicked(object s, EventArgs e)
    {
        var batch = BatchEntry.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(batch) ||
            !await DisplayAlert(
                "Clear batch",
                $"Delete all labels in {batch}?",
                "Clear",
                "Cancel"))
        {
            return;
        }

        await RunBusy(async () =>
        {
            await _api.DeleteAsync<ApiResult>(
                "api/shelf-label/batches/" +
                Uri.EscapeDataString(batch) +
                "?company=" +
                Uri.EscapeDataString(_session.Company));

            _items.Clear();
            UpdateSummary();
            SetStatus("Batch cleared.", true);
        });
    }

    // =====================================================================
    // Printing
    // =====================================================================
    private async void PrintCurrentClicked(object s, EventArgs e)
    {
        var req = BuildRequest();

        if (req is null)
            return;

        // Id 0 and the current time mark a label built from the editor that has not been saved.
        var label = new ShelfLabelItemDto(
            0,
            req.Company,
            req.BatchNo,
            req.Barcode,
            req.ItemId,
            req.DescriptionArabic,
            req.DescriptionEnglish,
            req.Price,
            req.CurrencyCode,
            req.Copies,
            DateTime.Now);

        await PrintSafe(new[] { label }, "Shelf Label " + req.ItemId);
    }

    private async void PrintItemClicked(object s, EventArgs e)
    {
        if (s is Button button &&
            button.CommandParameter is ShelfLabelItemDto item)
        {
            await PrintSafe(new[] { item }, "Shelf Label " + item.ItemId);
        }
    }

    private async void PrintBatchClicked(object s, EventArgs e)
    {
        if (_items.Count == 0)
        {
            SetStatus("Load a batch before printing.", false);
            return;
        }

        await PrintSafe(
            _items.ToList(),
            "Shelf Label Batch " + BatchEntry.Text);
    }

    private async Task PrintSafe(
        IReadOnlyList<ShelfLabelItemDto> labels,
        string name)
    {
        try
        {
            await _printer.PrintAsync(labels, name);
            // Success here only means the print service accepted the job; the dialog may still be
            // cancelled.
            SetStatus("Android print dialog opened.", true);
        }
        catch (Exception ex)
        {
            SetStatus("Print failed: " + ex.Message, false);
        }
    }

    // =====================================================================
    // UI helpers
    // =====================================================================
    private void ClearEditor()
    {
        // Leaving edit mode: the next save becomes a POST, and the same barcode may be
        // auto-resolved again.
        _editingId = null;
        _lastAutoLookup = "";

        BarcodeEntry.Text = "";
        ItemEntry.Text = "";
        DescArEntry.Text = "";
        DescEnEntry.Text = "";
        PriceEntry.Text = "";
        CurrencyEntry.Text = "EGP";
        CopiesEntry.Text = "1";
        SaveItemButton.Text = "ADD TO BATCH";
        CancelEditButton.IsVisible = false;
        UpdatePreview();
    }

    private void UpdateSummary()
    {
        BatchSummaryLabel.Text =
            $"{_items.Count} items • {_items.Sum(x => x.Copies)} copies";
    }

    private void UpdatePreview()
    {
        PreviewItem.Text = ItemEntry.Text ?? "";
        PreviewAr.Text = DescArEntry.Text ?? "";
        PreviewEn.Text = DescEnEntry.Text ?? "";

        // Parsed as BuildRequest parses it, so the preview shows the price that is saved.
        PreviewPrice.Text = decimal.TryParse(
            PriceEntry.Text,
            NumberStyles.Any & ~NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out var price) ||
            decimal.TryParse(
                PriceEntry.Text,
                out price)
                ? $"{price:N2} {CurrencyEntry.Text}"
                : "";

        PreviewBarcode.Text = BarcodeEntry.Text ?? "";

        // The drawable holds the value itself; Invalidate is needed for the GraphicsView to
        // redraw.
        if (BarcodeView.Drawable is BarcodeDrawable drawable)
        {
            drawable.Value = BarcodeEntry.Text ?? "";
            BarcodeView.Invalidate();
        }
    }

    private void SetStatus(string text, bool ok)
    {
        StatusLabel.Text = text;
        StatusLabel.TextColor =
            ok ? Color.FromArgb("#2E7D32") : Color.FromArgb("#C62828");

        // Every status change also refreshes the preview, including RunBusy clearing the status.
        UpdatePreview();
    }

    private static string NewBatchNumber()
    {
        // Second resolution: two new batches made within the same second get the same number.
        return "SL-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
    }
}
