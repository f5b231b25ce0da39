/*
 * A menu page whose button handlers navigate through Shell routes. Some handlers go straight to a
 * dedicated page. Others use one of two helpers that build query strings: one for a generic entity
 * list page, and one for a migration page that carries a title, a description of the legacy
 * screens and a target page name. Every query value is URI-escaped, so titles containing spaces or
 * "&" arrive intact.
 */
namespace WelbeLix.Mobile.Pages;

public partial class ModulesPage : ContentPage
{
    public ModulesPage() => InitializeComponent();
    /// <summary>
    /// The ".." route pops back one level in the Shell navigation stack.
    /// </summary>
    async void Back(object? s, EventArgs e) => await Shell.Current.GoToAsync("..");
    /// <summary>
    /// For example, "Sales Orders" is sent as "Sales%20Orders"; the entity string goes unchanged
    /// apart from escaping.
    /// </summary>
    static Task OpenEntity(string title, string entity) => Shell.Current.GoToAsync($"{nameof(GenericEntityPage)}?title={Uri.EscapeDataString(title)}&entity={Uri.EscapeDataString(entity)}");
    static Task Open(string title, string legacy, string target) => Shell.Current.GoToAsync($"{nameof(MigrationModulePage)}?title={Uri.EscapeDataString(title)}&legacy={Uri.EscapeDataString(legacy)}&target={Uri.EscapeDataString(target)}");
    async void OpenPurchaseOrders(object? s, EventArgs e) => await Shell.Current.GoToAsync(nameof(PurchaseOrdersPage));
    async void OpenReceiving(object? s, EventArgs e) => await Shell.Current.GoToAsync(nameof(ReceivingPage));
    async void OpenTransfer(object? s, EventArgs e) => await OpenEntity("Transfer Orders", "TransferOrderHeaders");
    async void OpenSales(object? s, EventArgs e) => await OpenEntity("Sales Orders", "SalesOrderHeadersV2");
    async void OpenShelfLabel(object? s, EventArgs e) => await Shell.Current.GoToAsync(nameof(ShelfLabelPage));
    async void OpenStockTake(object? s, EventArgs e) => await OpenEntity("Inventory Counting Journals", "InventoryCountingJournalHeaders");
    /// <summary>
    /// Several legacy page names joined by " / " travel as one escaped legacy value.
    /// </summary>
    async void OpenReports(object? s, EventArgs e) => await Open("Reports & Analytics", "Reports.aspx / DepartmentReports.aspx / SalesRevenueSummary.aspx / InstashopSalesByTotal.aspx", nameof(ReportsPage));
    async void OpenInventoryMaster(object? s, EventArgs e) => await OpenEntity("Released Products / Inventory Master", "ReleasedProductsV2");
    /// <summary>
    /// The target here is a literal string rather than nameof, so no compile-time check ties it to
    /// a class.
    /// </summary>
    async void OpenHrMaster(object? s, EventArgs e) => await Open("HR & Payroll Master Data", "HRPayrollMasterData.aspx and HR imports", "HRPayrollMasterDataPage");
    async void OpenPermissions(object? s, EventArgs e) => await Open("User Permissions", "UserPermissions.aspx", nameof(UserPermissionsPage));
    async void OpenConfiguration(object? s, EventArgs e) => await Shell.Current.GoToAsync(nameof(SettingsPage));
    async void OpenTemplates(object? s, EventArgs e) => await Open("Download Templates", "DownloadTemplates.aspx", nameof(DownloadTemplatesPage));
}
