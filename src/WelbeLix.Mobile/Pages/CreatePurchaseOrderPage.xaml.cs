/*
 * Builds a new purchase order on the device: loading a vendor fills the item picker with its
 * approved items, and each added item becomes a draft line after a quantity check and an API
 * lookup. Create needs a loaded vendor and a chosen warehouse and asks for confirmation. It then
 * creates the header and adds the draft lines in order before opening the new order. Every API
 * call runs through RunAsync, which shows the busy indicator and puts any failure on the error
 * label.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Pages;

public partial class CreatePurchaseOrderPage : ContentPage
{
    /// <summary>
    /// Resolved from ServiceHelper when the page is constructed, because Shell builds this page
    /// from its route and MauiProgram registers no injection for it, so ServiceHelper.Services must
    /// already be set.
    /// </summary>
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    private readonly ObservableCollection<PurchaseOrderDraftLineDto> draftLines = [];
    private VendorSetupDto? vendor;

    public CreatePurchaseOrderPage()
    {
        InitializeComponent();
        Lines.ItemsSource = draftLines;
        DeliveryDate.Date = DateTime.Today;
    }

    /// <summary>
    /// The warehouses load once; coming back to the page keeps the choices made.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        CompanyLabel.Text = session.Company;
        // A failed load leaves ItemsSource null, so the next appearance tries again, while a
        // loaded list is kept.
        if (WarehousePicker.ItemsSource is not null) return;
        await RunAsync(async () => WarehousePicker.ItemsSource = await api.PurchaseOrderWarehousesAsync(session.Company!));
    }

    private async void LoadVendor(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(VendorEntry.Text)) { Show("Enter a vendor account."); return; }
        // Cleared before the call so that a failed lookup leaves no vendor and Create refuses,
        // rather than using the previous vendor.
        vendor = null;
        VendorLabel.Text = string.Empty;
        ItemPicker.ItemsSource = null;
        await RunAsync(async () =>
        {
            vendor = await api.PurchaseOrderVendorSetupAsync(session.Company!, VendorEntry.Text.Trim());
            VendorLabel.Text = vendor.VendorName;
            ItemPicker.ItemsSource = vendor.ApprovedItems.ToList();
        });
    }

    private void ItemPicked(object? sender, EventArgs e)
    {
        if (ItemPicker.SelectedItem is VendorItemDto item) ItemEntry.Text = item.ItemNumber;
    }

    private async void ResolveItem(object? sender, EventArgs e) => await ResolveAsync();

    /// <summary>
    /// Gives null when the entry is empty or the lookup fails, with the error then shown on
    /// ErrorLabel. On success the entry is rewritten with the item number the API returned, so a
    /// scanned value is replaced by that number.
    /// </summary>
    private async Task<ItemLookupDto?> ResolveAsync()
    {
        if (string.IsNullOrWhiteSpace(ItemEntry.Text)) { Show("Enter an item number or barcode."); return null; }
        ItemLookupDto? item = null;
        await RunAsync(async () =>
        {
            item = await api.ResolvePurchaseOrderItemAsync(session.Company!, ItemEntry.Text.Trim());
            ItemEntry.Text = item.ItemNumber;
            ItemLabel.Text = item.Description;
        });
        return item;
    }

    private async void AddItem(object? sender, EventArgs e)
    {
        // Parsed as on the line page: invariant culture, and only above zero.
        if (!decimal.TryParse(QuantityEntry.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            Show("Enter a valid quantity greater than zero.");
            return;
        }
        // The quantity is checked before the lookup, so a bad quantity costs no call, and nothing
        // is added unless both pass.
        if (await ResolveAsync() is not { } item) return;
        draftLines.Add(new PurchaseOrderDraftLineDto(item.ItemNumber, item.Description, qty));
        ItemEntry.Text = QuantityEntry.Text = ItemLabel.Text = string.Empty;
    }

    private async void Create(object? sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        if (vendor is null) { Show("Load a vendor before creating the order."); return; }
        if (WarehousePicker.SelectedItem is not WarehouseDto warehouse) { Show("Choose a warehouse before creating the order."); return; }
        if (!await DisplayAlert("Create Purchase Order", $"Create a purchase order for {vendor.VendorName} with {draftLines.Count} line(s) in Dynamics 365?", "SAVE", "CANCEL")) return;
        await RunAsync(async () =>
        {
            // Lines are sent one by one after the header, under the number it returned. If one
            // fails, the order keeps the lines added so far and the page stays open showing the
            // error.
            var result = await api.CreatePurchaseOrderAsync(new PurchaseOrderCreateRequest(session.Company!, vendor.VendorAccount, NameEntry.Text?.Trim(), CurrencyEntry.Text?.Trim(), warehouse.SiteId, warehouse.WarehouseId, DeliveryDate.Date));
            // An empty unit and a zero price let the API take the item's own.
            foreach (var line in draftLines)
                await api.AddPurchaseOrderLineAsync(new PurchaseOrderLineCreateRequest(session.Company!, result.PurchaseOrderNumber, line.ItemNumber, line.Quantity, string.Empty, 0, warehouse.SiteId, warehouse.WarehouseId, DeliveryDate.Date));
            await DisplayAlert("Purchase Order", result.Message, "OK");
            // The new order's details take the create page's place on the stack.
            await Shell.Current.GoToAsync($"../PurchaseOrderManagePage?po={Uri.EscapeDataString(result.PurchaseOrderNumber)}");
        });
    }

    /// <summary>
    /// Every exception becomes the error label's text and the caller carries on after it; the busy
    /// indicator is hidden in every case.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        ErrorLabel.IsVisible = false;
        Busy.IsVisible = Busy.IsRunning = true;
        try { await action(); }
        catch (Exception ex) { Show(ex.Message); }
        finally { Busy.IsVisible = Busy.IsRunning = false; }
    }

    private void Show(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private async void Back(object? sender, EventArgs e) => await Shell.Current.GoToAsync("..");
}
