/*
 * Lets the user set and check the API base URL. Save and Test both accept only an absolute http or
 * https URL and store it in ApiSettings.BaseUrl, so a test also saves the URL it checks. The test
 * calls the health endpoint and shows its message in the status label.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    public SettingsPage()
    {
        InitializeComponent();
        UrlEntry.Text = ApiSettings.BaseUrl;
    }
    private async void SaveClicked(object sender, EventArgs e)
    {
        // Rejects relative URLs and other schemes such as ftp before anything is stored.
        if (!Uri.TryCreate(UrlEntry.Text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            await DisplayAlert("Invalid URL", "Enter a full http:// or https:// URL.", "OK");
            return;
        }
        ApiSettings.BaseUrl = UrlEntry.Text;
        StatusLabel.Text = "Saved: " + ApiSettings.BaseUrl;
        StatusLabel.TextColor = Color.FromArgb("#2E7D32");
        StatusLabel.IsVisible = true;
    }
    private async void TestClicked(object sender, EventArgs e)
    {
        if (!Uri.TryCreate(UrlEntry.Text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            await DisplayAlert("Invalid URL", "Enter a full http:// or https:// URL.", "OK");
            return;
        }
        // The URL is saved before the health call, so the test uses the new value.
        ApiSettings.BaseUrl = UrlEntry.Text;
        TestButton.IsEnabled = false;
        TestBusy.IsVisible = true;
        TestBusy.IsRunning = true;
        StatusLabel.Text = "Testing API connection...";
        StatusLabel.TextColor = Color.FromArgb("#62737A");
        StatusLabel.IsVisible = true;
        try
        {
            // The health check is cancelled after 18 seconds; the cancellation then lands in the
            // catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(18));
            var result = await api.HealthAsync(cts.Token);
            StatusLabel.Text = result.Message;
            // The same colour as a successful save is used for success, and a second colour for
            // failure.
            StatusLabel.TextColor = result.IsSuccess ? Color.FromArgb("#2E7D32") : Color.FromArgb("#B3261E");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
            StatusLabel.TextColor = Color.FromArgb("#B3261E");
        }
        finally
        {
            // The finally block always turns the spinner off and turns the button back on, even
            // after an error.
            TestBusy.IsRunning = false;
            TestBusy.IsVisible = false;
            TestButton.IsEnabled = true;
        }
    }
    private async void BackClicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("..");
}
