/*
 * Validates the credentials and calls the API login with a 20-second cancellation timeout. It
 * stores the returned user and token in the shared session, then navigates to company selection.
 * Failures appear in an inline error label. While a request runs, the busy state disables the
 * inputs and the login button.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;

public partial class LoginPage : ContentPage
{
    private readonly ApiClient api = ServiceHelper.Get<ApiClient>();
    private readonly AppSession session = ServiceHelper.Get<AppSession>();
    private CancellationTokenSource? loginCts;

    public LoginPage()
    {
        InitializeComponent();
    }

    private async void LoginClicked(object sender, EventArgs e)
    {
        // An async void handler can be invoked again by another tap while the first login is still
        // awaiting, so a running spinner means a request is in flight and the tap is ignored.
        if (Busy.IsRunning)
            return;

        ErrorLabel.IsVisible = false;
        if (string.IsNullOrWhiteSpace(UserEntry.Text) || string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            Show("Enter user name and password.");
            return;
        }

        // Any earlier source is cancelled and disposed before being replaced. The new one cancels
        // itself after 20 seconds, which surfaces below as OperationCanceledException.
        loginCts?.Cancel();
        loginCts?.Dispose();
        loginCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        SetBusy(true, "Signing in...");

        try
        {
            // Only the user name is trimmed; the password is sent exactly as typed.
            var result = await api.LoginAsync(UserEntry.Text.Trim(), PasswordEntry.Text, loginCts.Token);
            session.User = result;
            await session.SaveTokenAsync(result.Token);
            // The password is cleared only after the login and the token save succeed; on any
            // failure it stays in the field for a retry.
            PasswordEntry.Text = string.Empty;
            await Shell.Current.GoToAsync("CompanyPage");
        }
        catch (OperationCanceledException)
        {
            Show("Login was cancelled or timed out. Check API Settings and try again.");
        }
        catch (ApiException ex)
        {
            Show(ex.Message);
        }
        catch (Exception ex)
        {
            Show("Unexpected error: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SettingsClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("SettingsPage");
    }

    private void Show(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    private void SetBusy(bool isBusy, string? message = null)
    {
        Busy.IsVisible = isBusy;
        Busy.IsRunning = isBusy;
        LoginButton.IsEnabled = !isBusy;
        UserEntry.IsEnabled = !isBusy;
        PasswordEntry.IsEnabled = !isBusy;
        // When no message is passed, it defaults to "Please wait..." while busy and is emptied
        // when not busy.
        BusyLabel.Text = isBusy ? (message ?? "Please wait...") : string.Empty;
        BusyLabel.IsVisible = isBusy;
    }
}
