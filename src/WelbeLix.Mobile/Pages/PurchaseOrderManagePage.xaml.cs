/*
 * Shows one purchase order's header and lines, chosen by the "po" query value, and lets the user
 * edit and save header fields or open line edit, print and receiving pages. Shell delivers the po
 * value through ApplyQueryAttributes, and each appearance calls LoadAsync to fetch the details and
 * fill the entries. SaveHeader sends the edited fields and then reloads, so the form shows what
 * the server now holds. Load and save share the Busy indicator.
 */
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Pages;

public partial class PurchaseOrderManagePage : ContentPage, IQueryAttributable
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    private PurchaseOrderDetailsDto? current; private string po = string.Empty;
    public PurchaseOrderManagePage() { InitializeComponent(); }
    /// <summary>
    /// The value is unescaped to match the Uri.EscapeDataString used when this page builds routes;
    /// if the key is absent, the previous po is kept.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query) { if (query.TryGetValue("po", out var v)) po = Uri.UnescapeDataString(v?.ToString()??string.Empty); }
    protected override async void OnAppearing() { base.OnAppearing(); CompanyLabel.Text = session.Company; await LoadAsync(); }
    private async Task LoadAsync()
    {
        // With no order number there is nothing to fetch, so the form stays as it was.
        if (string.IsNullOrWhiteSpace(po)) return; ErrorLabel.IsVisible=false; Busy.IsVisible=Busy.IsRunning=true;
        // A missing order date shows as today, so saving without touching the picker sends today's
        // date.
        try { current=await api.PurchaseOrderDetailsAsync(session.Company,po); TitleLabel.Text="Manage "+po; VendorLabel.Text=$"Vendor: {current.Header.VendorAccount}  {current.Header.VendorName} | Status: {current.Header.Status}"; NameEntry.Text=current.Header.PurchaseOrderName; CurrencyEntry.Text=current.Header.CurrencyCode; SiteEntry.Text=current.Header.SiteId; WarehouseEntry.Text=current.Header.WarehouseId; DeliveryDate.Date=current.Header.OrderDate??DateTime.Today; Lines.ItemsSource=current.Lines; }
        catch(Exception ex){ErrorLabel.Text=ex.Message;ErrorLabel.IsVisible=true;}finally{Busy.IsVisible=Busy.IsRunning=false;}
    }
    private async void SaveHeader(object sender, EventArgs e)
    {
        if(!await DisplayAlert("Update Purchase Order","Save these header changes to Dynamics 365?","SAVE","CANCEL")) return;
        Busy.IsVisible=Busy.IsRunning=true;
        // Null entries are sent as empty strings. After a successful save, LoadAsync re-reads the
        // order so the labels and lines reflect the update.
        try{var result=await api.UpdatePurchaseOrderAsync(new PurchaseOrderUpdateRequest(session.Company,po,NameEntry.Text?.Trim()??string.Empty,CurrencyEntry.Text?.Trim()??string.Empty,SiteEntry.Text?.Trim()??string.Empty,WarehouseEntry.Text?.Trim()??string.Empty,DeliveryDate.Date)); await DisplayAlert("Purchase Order",result.Message,"OK");await LoadAsync();}catch(Exception ex){await DisplayAlert("Update failed",ex.Message,"OK");}finally{Busy.IsVisible=Busy.IsRunning=false;}
    }
    private async void AddLine(object sender, EventArgs e) => await Shell.Current.GoToAsync($"PurchaseOrderLineEditPage?po={Uri.EscapeDataString(po)}");
    private async void Print(object sender, EventArgs e) => await Shell.Current.GoToAsync($"PurchaseOrderPrintPage?po={Uri.EscapeDataString(po)}");
    private async void Receive(object sender, EventArgs e) => await Shell.Current.GoToAsync($"ReceivingPage?po={Uri.EscapeDataString(po)}");
    private async void LineSelected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same line be tapped again to reopen it.
        if(e.CurrentSelection.FirstOrDefault() is not PurchaseOrderLineDto line) return; Lines.SelectedItem=null;
        // The line number is formatted with the invariant culture so the route value does not
        // depend on device settings.
        await Shell.Current.GoToAsync($"PurchaseOrderLineEditPage?po={Uri.EscapeDataString(po)}&line={line.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
    }
    private async void Refresh(object sender,EventArgs e)=>await LoadAsync();
    private async void Back(object sender,EventArgs e)=>await Shell.Current.GoToAsync("..");
}
