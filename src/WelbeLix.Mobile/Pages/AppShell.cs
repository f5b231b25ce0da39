namespace WelbeLix.Mobile.Pages;

/// <summary>
/// Starts at the login page ("//login"); every other page is opened by its route name.
/// </summary>
public class AppShell : Shell
{
    public AppShell()
    {
        Items.Add(new ShellContent { Title = "Sign in", Route = "login", ContentTemplate = new DataTemplate(typeof(LoginPage)) });
        foreach (var page in new[]
                 {
                     typeof(SettingsPage), typeof(CompanyPage), typeof(HomePage), typeof(ModulesPage), typeof(GenericEntityPage),
                     typeof(MigrationModulePage), typeof(PurchaseOrdersPage), typeof(PurchaseOrderManagePage), typeof(PurchaseOrderLineEditPage),
                     typeof(PurchaseOrderPrintPage), typeof(CreatePurchaseOrderPage), typeof(ReceivingPage), typeof(ShelfLabelPage)
                 })
            Routing.RegisterRoute(page.Name, page);
    }
}
