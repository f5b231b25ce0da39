/*
 * Each window the app opens shows a new AppShell, starting at sign-in.
 */
namespace WelbeLix.Mobile.Pages;

public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new AppShell());
}
