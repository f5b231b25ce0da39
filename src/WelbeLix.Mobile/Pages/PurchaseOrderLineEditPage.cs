/*
 * Edits an existing purchase order line or adds a new one. Navigation sets the order number and,
 * for edits, the line number before the page appears. With a line number, the page loads that line
 * from the order details, locks the item, and shows the received quantities. Save checks the
 * inputs, asks for confirmation, then sends an update or a create request and returns to the
 * previous page. Delete works only on an existing line.
 */
using System.Globalization;
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Pages;

public partial class PurchaseOrderLineEditPage : ContentPage, IQueryAttributable
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    /// <summary>
    /// Null means add mode; a value means the page edits the line with that LineNumber.
    /// </summary>
    private decimal? lineNo;
    private string po = string.Empty;
    /// <summary>
    /// Set only when an existing line loads; it decides whether Delete is shown.
    /// </summary>
    private PurchaseOrderLineDto? source;

    public PurchaseOrderLineEditPage() => InitializeComponent();

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The order number arrives URL-escaped, so it is unescaped before display and before any
        // API call.
        if (query.TryGetValue("po", out var value)) po = Uri.UnescapeDataString(value?.ToString() ?? string.Empty);
        // A missing or unparseable "line" value leaves lineNo null, so the page opens in add mode.
        if (query.TryGetValue("line", out var line) && decimal.TryParse(line?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) lineNo = parsed;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        PoLabel.Text = po;
        // The delivery date starts at today; an existing line's own date replaces it when the line
        // loads, so saving an edit keeps that date unless the user picks another.
        DeliveryDate.Date = DateTime.Today;
        if (lineNo.HasValue) await LoadExistingAsync();
    }

    private async Task LoadExistingAsync()
    {
        Busy.IsVisible = Busy.IsRunning = true;
        try
        {
            var details = await api.PurchaseOrderDetailsAsync(session.Company, po);
            // Matching is on the exact line number. A missing line throws into the catch below, so
            // the error is shown and the fields stay empty.
            source = details.Lines.FirstOrDefault(x => x.LineNumber == lineNo!.Value) ?? throw new InvalidOperationException("Purchase order line was not found.");
            TitleLabel.Text = $"Edit Line {source.LineNumber:0.##}";
            ItemEntry.Text = source.ItemNumber;
            // The item and barcode are locked because the update request carries no item number.
            ItemEntry.IsReadOnly = true;
            BarcodeEntry.IsEnabled = false;
            QuantityEntry.Text = source.OrderedQuantity.ToString(CultureInfo.InvariantCulture);
            UnitEntry.Text = source.Unit;
            PriceEntry.Text = source.PurchasePrice.ToString(CultureInfo.InvariantCulture);
            SiteEntry.Text = source.SiteId;
            WarehouseEntry.Text = source.WarehouseId;
            DeliveryDate.Date = source.RequestedDeliveryDate ?? DateTime.Today;
            ReceivedLabel.Text = $"Already received: {source.ReceivedQuantity:N2} | Remaining: {source.RemainingQuantity:N2}";
            ReceivedLabel.IsVisible = true;
            SaveButton.Text = "SAVE LINE CHANGES";
            // Lines with any receipt cannot be deleted: received 0 shows Delete, while received
            // 1.5 hides it.
            DeleteButton.IsVisible = source.ReceivedQuantity <= 0;
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
        }
    }

    private async void LookupBarcode(object? sender, EventArgs e)
    {
        // A blank barcode is ignored and makes no lookup call.
        if (string.IsNullOrWhiteSpace(BarcodeEntry.Text)) return;
        try
        {
            var lookup = await api.ResolveBarcodeAsync(session.Company, BarcodeEntry.Text.Trim());
            // Only the item number comes from the barcode; unit, price, site and warehouse stay as
            // typed.
            ItemEntry.Text = lookup.ItemNumber;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Barcode", ex.Message, "OK");
        }
    }

    private bool TryValues(out decimal qty, out decimal price)
    {
        var styles = NumberStyles.Any;
        // The invariant parse takes "." as the decimal point and no thousands separator, so a
        // comma falls through to the device culture: "2,5" reads as 2.5 on a comma-decimal locale.
        if (!(decimal.TryParse(QuantityEntry.Text, styles & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out qty) || decimal.TryParse(QuantityEntry.Text, styles, CultureInfo.CurrentCulture, out qty)) || qty <= 0)
        {
            ErrorLabel.Text = "Enter a valid quantity greater than zero."; ErrorLabel.IsVisible = true; price = default; return false;
        }
        // An empty or unreadable price becomes 0 and does not block the save, unlike the quantity.
        if (!(decimal.TryParse(PriceEntry.Text, styles & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out price) || decimal.TryParse(PriceEntry.Text, styles, CultureInfo.CurrentCulture, out price))) price = default;
        // The item is required only when adding, since edits keep the loaded item.
        if (!lineNo.HasValue && string.IsNullOrWhiteSpace(ItemEntry.Text))
        {
            ErrorLabel.Text = "Item number is required."; ErrorLabel.IsVisible = true; return false;
        }
        return true;
    }

    private async void Save(object? sender, EventArgs e)
    {
        // The previous error is hidden first, so a successful check does not leave a stale message
        // visible.
        ErrorLabel.IsVisible = false;
        if (!TryValues(out var qty, out var price)) return;
        // Nothing is sent until the user confirms; cancelling keeps every field as entered.
        if (!await DisplayAlert("Purchase Order Line", lineNo.HasValue ? "Save this line update to Dynamics 365?" : "Add this line to the purchase order?", "SAVE", "CANCEL")) return;
        Busy.IsVisible = Busy.IsRunning = true;
        try
        {
            // Blank unit, site or warehouse fields are sent as empty strings rather than null.
            var result = lineNo.HasValue
                ? await api.UpdatePurchaseOrderLineAsync(new PurchaseOrderLineUpdateRequest(session.Company, po, lineNo.Value, qty, UnitEntry.Text?.Trim() ?? string.Empty, price, SiteEntry.Text?.Trim() ?? string.Empty, WarehouseEntry.Text?.Trim() ?? string.Empty, DeliveryDate.Date))
                : await api.AddPurchaseOrderLineAsync(new PurchaseOrderLineCreateRequest(session.Company, po, ItemEntry.Text!.Trim(), qty, UnitEntry.Text?.Trim() ?? string.Empty, price, SiteEntry.Text?.Trim() ?? string.Empty, WarehouseEntry.Text?.Trim() ?? string.Empty, DeliveryDate.Date));
            await DisplayAlert("Purchase Order", result.Message, "OK");
            // The page returns only after success; on failure it stays open with the error shown.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
        }
    }

    private async void Delete(object? sender, EventArgs e)
    {
        // Delete does nothing in add mode, where there is no line number to remove.
        if (!lineNo.HasValue) return;
        if (!await DisplayAlert("Delete Line", $"Delete line {lineNo.Value:0.##} from {po}? This cannot be undone.", "DELETE", "CANCEL")) return;
        Busy.IsVisible = Busy.IsRunning = true;
        try
        {
            var result = await api.DeletePurchaseOrderLineAsync(session.Company, po, lineNo.Value);
            await DisplayAlert("Purchase Order", result.Message, "OK");
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // A failed delete shows an alert and leaves the page open.
            await DisplayAlert("Delete failed", ex.Message, "OK");
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
        }
    }

    /// <summary>
    /// Goes back without saving, so unsaved field changes are lost.
    /// </summary>
    private async void Back(object? sender, EventArgs e) => await Shell.Current.GoToAsync("..");
}
