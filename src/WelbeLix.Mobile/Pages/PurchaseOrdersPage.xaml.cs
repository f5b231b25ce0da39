/*
 * Lists purchase orders for the session's company, filtered by the search text, and opens the
 * manage or create pages. OnAppearing, Search and Refresh all go through LoadAsync, whose loading
 * flag drops overlapping requests.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;

public partial class PurchaseOrdersPage : ContentPage
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    private bool loading;

    public PurchaseOrdersPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        CompanyLabel.Text = session.Company;
        // Loads only while ItemsSource is null, so returning from a child page keeps the list;
        // after a failed load the catch clears it, so the next appearance retries.
        if (List.ItemsSource is null) await LoadAsync();
    }

    private async void Search(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    private async void Refresh(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A tap while a request is in flight is ignored, not queued.
        if (loading) return;
        loading = true;
        ErrorLabel.IsVisible = false;
        Busy.IsVisible = Busy.IsRunning = true;
        try
        {
            var rows = await api.PurchaseOrdersAsync(session.Company, SearchEntry.Text?.Trim() ?? string.Empty);
            List.ItemsSource = rows;
            CountLabel.Text = $"{rows.Count:N0} orders";
        }
        catch (Exception ex)
        {
            List.ItemsSource = null;
            CountLabel.Text = "0 orders";
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            Busy.IsVisible = Busy.IsRunning = false;
            loading = false;
        }
    }

    private async void Selected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not Shared.Contracts.PurchaseOrderDto row) return;
        // Clearing lets the same row be tapped again; the resulting empty selection event fails
        // the type check above and returns.
        List.SelectedItem = null;
        // Escaping keeps order numbers with reserved characters intact in the query.
        await Shell.Current.GoToAsync($"{nameof(PurchaseOrderManagePage)}?po={Uri.EscapeDataString(row.PurchaseOrderNumber)}");
    }

    private async void NewPurchaseOrder(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(CreatePurchaseOrderPage));
    }

    private async void Back(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }
}
