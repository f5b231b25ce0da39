/*
 * Lets a user load a purchase order for the session's company, pick its open lines, set quantities
 * to receive and have the API check them. LoadPoAsync fills the shared details field and the lines
 * collection, and the barcode, fill, validate and post handlers all work from these. Handlers that
 * need an order return early until details is set. ReceiveLineVm raises no change events, so after
 * its values are edited the list's ItemsSource is cleared and set again to make the list redraw.
 * Posting is never done: the post button only shows an alert.
 */
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;
using System.Collections.ObjectModel;

namespace WelbeLix.Mobile.Pages;

public partial class ReceivingPage : ContentPage, IQueryAttributable
{
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly ObservableCollection<ReceiveLineVm> lines = [];
    /// <summary>
    /// Null until a load succeeds; a later failed load leaves the earlier order and lines in place.
    /// </summary>
    private PurchaseOrderDetailsDto? details;

    public ReceivingPage()
    {
        InitializeComponent();
        Lines.ItemsSource = lines;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The "po" query value is unescaped before it fills the entry, so an encoded order number
        // shows as typed.
        if (query.TryGetValue("po", out var po))
            PoEntry.Text = Uri.UnescapeDataString(po?.ToString() ?? "");
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        CompanyLabel.Text = session.Company;
        // Loads only when a number was passed in and nothing is loaded yet, so coming back to the
        // page does not reload or wipe entered quantities.
        if (!string.IsNullOrWhiteSpace(PoEntry.Text) && details is null) await LoadPoAsync();
    }
    private async void LoadPoClicked(object? s, EventArgs e) => await LoadPoAsync();
    private async Task LoadPoAsync()
    {
        if (string.IsNullOrWhiteSpace(PoEntry.Text)) { PoStatus.Text = "Enter a purchase order number."; return; }
        SetBusy(true);
        try
        {
            // Both the order number and the company are escaped into the URL, and the number is
            // trimmed first.
            details = await api.GetAsync<PurchaseOrderDetailsDto>($"api/d365/purchase-orders/{Uri.EscapeDataString(PoEntry.Text.Trim())}?company={Uri.EscapeDataString(session.Company)}");
            lines.Clear();
            // Only lines still owed are listed: a line ordered 10 with 10 received has remaining 0
            // and is left out.
            foreach (var x in details.Lines.Where(x => x.RemainingQuantity > 0)) lines.Add(new ReceiveLineVm(x));
            PoStatus.Text = $"{details.Header.VendorAccount} • {details.Header.VendorName} • {details.Header.Status}";
            LineCount.Text = $"{lines.Count} open lines";
            ValidationSummary.Text = "";
            // A fresh load clears old validation text and keeps posting off.
            PostButton.IsEnabled = false;
        }
        catch (Exception ex) { PoStatus.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    private async void ResolveClicked(object? s, EventArgs e)
    {
        if (details is null) { LookupStatus.Text = "Load the purchase order first."; return; }
        var entered = BarcodeEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(entered)) return;
        SetBusy(true);
        try
        {
            // If the barcode lookup fails, the scanned text itself is used as the item number.
            var resolvedItem = entered;
            try
            {
                var lookup = await api.GetAsync<BarcodeLookupDto>($"api/d365/barcode/{Uri.EscapeDataString(entered)}?company={Uri.EscapeDataString(session.Company)}");
                resolvedItem = lookup.ItemNumber;
            }
            catch { /* master barcode lookup is optional; item number may also be scanned */ }
            // Item numbers are compared without regard to case.
            var matches = lines.Where(x => string.Equals(x.ItemNumber, resolvedItem, StringComparison.OrdinalIgnoreCase)).ToList();
            // Returning here skips clearing the entry, so the scanned text stays for correction.
            if (matches.Count == 0) { LookupStatus.Text = $"Item {resolvedItem} is not an open line on this PO."; return; }
            if (matches.Count == 1)
            {
                // With one match, the quantity is set to the whole remaining amount; with two or
                // more, nothing is changed and the user must enter it on the right line.
                matches[0].ReceiveNow = matches[0].Remaining;
                LookupStatus.Text = $"Matched line {matches[0].LineNumber:N0}: {resolvedItem}. Quantity set to remaining.";
            }
            else LookupStatus.Text = $"{resolvedItem} exists on {matches.Count} open PO lines. Enter quantity on the correct line number.";
            Lines.ItemsSource = null; Lines.ItemsSource = lines;
            BarcodeEntry.Text = "";
        }
        finally { SetBusy(false); }
    }
    private void FillFullClicked(object? s, EventArgs e)
    {
        if (s is Button { CommandParameter: ReceiveLineVm vm })
        {
            vm.ReceiveNow = vm.Remaining;
            vm.ValidationMessage = "";
            Lines.ItemsSource = null;
            Lines.ItemsSource = lines;
        }
    }
    private async void ValidateClicked(object? s, EventArgs e)
    {
        if (details is null) return;
        SetBusy(true);
        try
        {
            // Every listed line is sent, including any whose ReceiveNow is still zero.
            var request = new ReceiveRequest(session.Company, details.Header.PurchaseOrderNumber, lines.Select(x => new ReceiveLineRequest(
                details.Header.PurchaseOrderNumber, x.LineNumber, x.ItemNumber, x.ReceiveNow)).ToList());
            var result = await api.PostAsync<ReceiveRequest, ReceiveValidationDto>("api/d365/receiving/validate", request);
            ValidationSummary.Text = result.Summary;
            foreach (var r in result.Lines)
            {
                // Results are joined to lines by line number; a result with no matching line is
                // ignored.
                var match = lines.FirstOrDefault(x => x.LineNumber == r.LineNumber);
                if (match is not null) match.ValidationMessage = $"{r.Status}: {r.Message}";
            }
            Lines.ItemsSource = null; Lines.ItemsSource = lines;
            PostButton.IsEnabled = false;
        }
        catch (Exception ex) { ValidationSummary.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Only shows a message; no API call is made.
    /// </summary>
    private async void PostClicked(object? s, EventArgs e) => await DisplayAlert(
        "Posting protected",
        "V8 does not post inventory. The source Web Forms project did not contain a proven D365 product-receipt posting implementation, so posting remains locked until a supported D365 posting action is verified.",
        "OK");
    private async void Back(object? s, EventArgs e) => await Shell.Current.GoToAsync("..");
    private void SetBusy(bool v) { Busy.IsVisible = v; Busy.IsRunning = v; }

    /// <summary>
    /// Holds one open order line: the order values are fixed at construction, and only ReceiveNow
    /// and ValidationMessage change.
    /// </summary>
    public sealed class ReceiveLineVm
    {
        public ReceiveLineVm(PurchaseOrderLineDto x)
        {
            LineNumber = x.LineNumber; ItemNumber = x.ItemNumber; ProductName = x.ProductName;
            Ordered = x.OrderedQuantity; Received = x.ReceivedQuantity; Remaining = x.RemainingQuantity; Unit = x.Unit;
            ValidationMessage = "";
        }
        public decimal LineNumber { get; }
        public string ItemNumber { get; }
        public string? ProductName { get; }
        public decimal Ordered { get; }
        public decimal Received { get; }
        public decimal Remaining { get; }
        public string? Unit { get; }
        public decimal ReceiveNow { get; set; }
        public string ValidationMessage { get; set; }
        /// <summary>
        /// Line number is shown with no decimals, for example 10 as "#10".
        /// </summary>
        public string Title => $"#{LineNumber:N0}  {ItemNumber}";
    }
}
