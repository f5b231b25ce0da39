/*
 * Shows the signed-in user's greeting, current company and permission-gated shortcuts each time
 * the page appears, then fetches dashboard counts for that company from the API. The button
 * handlers navigate by Shell route. Logout clears the shared session before switching to the
 * absolute login route.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;

public partial class HomePage : ContentPage
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();

    public HomePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // If FullName is null it falls back to UserName; if User itself is null, string
        // concatenation treats the null as empty and the label reads just "Welcome, ".
        WelcomeLabel.Text = "Welcome, " + (session.User?.FullName ?? session.User?.UserName);
        CompanyLabel.Text = "Company: " + session.Company;
        PoButton.IsVisible = session.Can("PURCHASE_ORDER");
        ReceiveButton.IsVisible = session.Can("PURCHASE_RECEIVING");
        ShelfLabelButton.IsVisible = session.Can("SHELF_LABEL");
        // The spinner is turned on before the await. The finally block turns it off whether the
        // fetch succeeds or fails. On failure an alert is shown and the count labels keep their
        // previous text.
        Busy.IsRunning = Busy.IsVisible = true;
        try
        {
            var d = await api.DashboardAsync(session.Company!);
            // "N0" adds group separators and no decimals, so 12345 shows as "12,345" under an
            // en-US culture.
            TotalPo.Text = d.TotalPurchaseOrders.ToString("N0");
            Backorder.Text = d.BackorderPurchaseOrders.ToString("N0");
            Received.Text = d.ReceivedPurchaseOrders.ToString("N0");
            Sales.Text = d.TotalSalesOrders.ToString("N0");
        }
        catch (Exception ex) { await DisplayAlert("Dashboard", ex.Message, "OK"); }
        finally { Busy.IsRunning = Busy.IsVisible = false; }
    }

    private async void OpenPO(object s, EventArgs e) => await Shell.Current.GoToAsync("PurchaseOrdersPage");
    private async void OpenReceiving(object s, EventArgs e) => await Shell.Current.GoToAsync("ReceivingPage");
    private async void OpenShelfLabel(object s, EventArgs e) => await Shell.Current.GoToAsync("ShelfLabelPage");
    private async void OpenModules(object s, EventArgs e) => await Shell.Current.GoToAsync("ModulesPage");
    private async void ChangeCompany(object s, EventArgs e) => await Shell.Current.GoToAsync("CompanyPage");
    /// <summary>
    /// The session is cleared before navigating, so the login page starts with no user. The "//"
    /// prefix makes this an absolute route that replaces the current navigation stack.
    /// </summary>
    private async void Logout(object s, EventArgs e) { session.Clear(); await Shell.Current.GoToAsync("//login"); }
}
