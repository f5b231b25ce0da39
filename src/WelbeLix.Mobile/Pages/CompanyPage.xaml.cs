/*
 * Fetches legal entities through the API client, lists them, and on a tap stores the chosen id in
 * the shared session and opens the home page. Each appearance loads again until one load succeeds,
 * and leaving the page cancels the load in flight. While loading or after a failure, a status
 * panel with a spinner or an error message and retry button takes the list's place.
 */
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Pages;

public partial class CompanyPage : ContentPage
{
    readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    readonly AppSession session = ServiceHelper.Get<AppSession>();
    CancellationTokenSource? loadCts;
    /// <summary>
    /// Set only once a non-empty list is shown, and cleared by SetLoadingState, so a failed or
    /// cancelled load is retried on the next appearance.
    /// </summary>
    bool loaded;

    public CompanyPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!loaded)
        {
            await LoadCompaniesAsync();
        }
    }

    protected override void OnDisappearing()
    {
        loadCts?.Cancel();
        base.OnDisappearing();
    }

    async Task LoadCompaniesAsync()
    {
        loadCts?.Cancel();
        // The source also cancels itself after 35 seconds, which surfaces as
        // OperationCanceledException; the local copy lets the catch tell whether this load is
        // still the current one.
        var cts = loadCts = new CancellationTokenSource(TimeSpan.FromSeconds(35));

        SetLoadingState();

        try
        {
            var companies = await api.CompaniesAsync(loadCts.Token);
            // An empty result counts as a failure, so loaded stays false and retry is offered.
            if (companies.Count == 0)
            {
                SetErrorState("No companies returned", "D365 authentication completed but LegalEntities returned no legal entities.");
                return;
            }

            Companies.ItemsSource = companies;
            Companies.IsVisible = true;
            StatePanel.IsVisible = false;
            loaded = true;
        }
        catch (OperationCanceledException)
        {
            // A load that a newer one replaced leaves the screen to the newer load.
            if (cts == loadCts) SetErrorState("D365 timeout", "Loading legal entities took too long. Verify the D365 API configuration and try again.");
        }
        catch (Exception ex)
        {
            SetErrorState("Unable to load companies", ex.Message);
        }
    }

    void SetLoadingState()
    {
        loaded = false;
        Companies.IsVisible = false;
        StatePanel.IsVisible = true;
        Busy.IsVisible = true;
        Busy.IsRunning = true;
        RetryButton.IsVisible = false;
        StatusTitle.Text = "Loading companies...";
        StatusMessage.Text = "Connecting to Dynamics 365 Finance & Operations.";
    }

    void SetErrorState(string title, string message)
    {
        Busy.IsRunning = false;
        Busy.IsVisible = false;
        StatePanel.IsVisible = true;
        Companies.IsVisible = false;
        StatusTitle.Text = title;
        StatusMessage.Text = message;
        RetryButton.IsVisible = true;
    }

    async void RetryClicked(object sender, EventArgs e)
    {
        await LoadCompaniesAsync();
    }

    async void Selected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection below raises this handler again with an empty selection, which
        // returns here.
        if (e.CurrentSelection.FirstOrDefault() is not CompanyDto company) return;
        session.Company = company.Id;
        ((CollectionView)sender).SelectedItem = null;
        await Shell.Current.GoToAsync(nameof(HomePage));
    }
}
