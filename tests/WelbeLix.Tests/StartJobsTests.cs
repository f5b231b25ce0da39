/*
 * xUnit facts that drive the app through a Phone with text commands (tap, type, select, answer,
 * back, show) and check the screen text each command returns, whose first line names the page as
 * "== PageName". Each test first awaits StandIn.StartAsync, because the pages call its API, and
 * then builds a Phone. Using declarations dispose in reverse order, so the Phone goes before the
 * StandIn. The tests also read state that the pages write, such as ApiSettings.BaseUrl and the
 * AppSession user held by ServiceHelper.
 */
using WelbeLix.DeviceHost;
using WelbeLix.Mobile.Pages;
using WelbeLix.Mobile.Services;

namespace WelbeLix.Tests;

/// <summary>
/// Sign in, API settings, company, home and the modules menu, run on the stand-in device.
/// </summary>
public class StartJobsTests
{
    [Fact]
    public async Task SignInChecksTheFieldsAndOpensTheCompanies()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = new Phone();

        // Tapping LOGIN with both fields empty gives the missing-fields message, a wrong password
        // gives the rejection, and only admin with admin123 moves on to CompanyPage.
        Assert.Contains("Enter user name and password.", phone.Run("tap LOGIN"));
        phone.Run("type UserEntry admin");
        phone.Run("type PasswordEntry nope");
        Assert.Contains("Wrong user name or password.", phone.Run("tap LOGIN"));
        phone.Run("type PasswordEntry admin123");
        Assert.StartsWith("== CompanyPage", phone.Run("tap LOGIN"));
    }

    [Fact]
    public async Task ApiSettingsSaveAndTestTheAddress()
    {
        await using var standIn = await StandIn.StartAsync();
        // Read before any edit, so url holds the address that the later TEST API CONNECTION
        // succeeds against.
        var url = ApiSettings.BaseUrl;
        using var phone = new Phone();
        phone.Run("tap API SETTINGS");

        // An ftp scheme raises an alert, which must be dismissed with "answer OK" before typing
        // again.
        phone.Run("type UrlEntry ftp://127.0.0.1/");
        Assert.Contains("!! ALERT Invalid URL", phone.Run("tap SAVE"));
        phone.Run("answer OK");
        phone.Run("type UrlEntry " + url);
        Assert.Contains("Saved: " + url, phone.Run("tap SAVE"));
        Assert.Contains("API connection successful.", phone.Run("tap TEST API CONNECTION"));
        // The closed port is typed but not saved, yet the test fails, so TEST API CONNECTION uses
        // the entry text rather than the saved address.
        phone.Run($"type UrlEntry http://127.0.0.1:{ApiClientJobsTests.ClosedPort()}/");
        Assert.Contains("Cannot reach API", phone.Run("tap TEST API CONNECTION"));
    }

    [Fact]
    public async Task CompanyListOpensHomeAndShowsRetryWhenTheApiIsDown()
    {
        // There is no await using here, because the server is disposed by hand midway so that the
        // next screen finds the API down.
        var standIn = await StandIn.StartAsync();
        using var phone = new Phone();
        phone.Run("type UserEntry admin");
        phone.Run("type PasswordEntry admin123");

        var companies = phone.Run("tap LOGIN");
        Assert.Contains("1. wlx | WelbeLix Egypt", companies);
        Assert.Contains("2. wlt | WelbeLix Trading", companies);
        // Picks the second listed company, wlt, which HomePage shows upper-cased as WLT.
        var home = phone.Run("select 2");
        Assert.StartsWith("== HomePage", home);
        Assert.Contains("Company: WLT", home);

        await standIn.DisposeAsync();
        // With the server gone, reloading the list shows an error and a RETRY button.
        var down = phone.Run("tap CHANGE COMPANY");
        Assert.Contains("Unable to load companies", down);
        Assert.Contains("<RETRY>", down);
    }

    [Fact]
    public async Task HomeShowsCountsAndRightsAndLogsOut()
    {
        await using var standIn = await StandIn.StartAsync();
        // The block scope disposes this phone before the second sign-in builds another one.
        using (var phone = StandIn.SignedInPhone())
        {
            var home = phone.Run("show");
            // Line endings are normalised so the expected text matches on any platform.
            Assert.Contains("Purchase orders\n3\nBackorder\n2\nReceived\n1\nSales orders\n3", home.ReplaceLineEndings("\n"));
            Assert.StartsWith("== LoginPage", phone.Run("tap LOGOUT"));
            // Logout clears the user on the shared AppSession, not just the screen.
            Assert.Null(ServiceHelper.Get<AppSession>().User);
        }

        // The labels user keeps SHELF LABEL, but both purchase buttons are hidden by its rights.
        using var clerk = StandIn.SignedInPhone("labels", "labels123");
        var screen = clerk.Run("show");
        Assert.Contains("<SHELF LABEL>", screen);
        Assert.DoesNotContain("<PURCHASE ORDERS>", screen);
        Assert.DoesNotContain("<PURCHASE RECEIVING>", screen);
    }

    [Fact]
    public async Task ModulesOpenTheirPages()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = StandIn.SignedInPhone();
        phone.Run("tap ALL MODULES");

        // Each tuple holds the button to tap, the page type expected in the header and text that
        // must appear. The GenericEntityPage and MigrationModulePage rows differ only by that
        // text.
        foreach (var (button, page, shown) in new[]
                 {
                     ("PURCHASE ORDERS", nameof(PurchaseOrdersPage), "3 orders"),
                     ("PURCHASE RECEIVING", nameof(ReceivingPage), "Purchase Receiving"),
                     ("SHELF LABEL", nameof(ShelfLabelPage), "SHELF LABEL / SCANNER"),
                     ("TRANSFER ORDERS", nameof(GenericEntityPage), "Transfer Orders\nTransferOrderHeaders"),
                     ("SALES ORDERS", nameof(GenericEntityPage), "Sales Orders\nSalesOrderHeadersV2"),
                     ("STOCK TAKE / STOCK COUNT", nameof(GenericEntityPage), "Inventory Counting Journals\nInventoryCountingJournalHeaders"),
                     ("INVENTORY MASTER DATA", nameof(GenericEntityPage), "Released Products / Inventory Master\nReleasedProductsV2"),
                     ("REPORTS & ANALYTICS", nameof(MigrationModulePage), "Reports & Analytics\nLegacy\nReports.aspx / DepartmentReports.aspx"),
                     ("HR & PAYROLL MASTER DATA", nameof(MigrationModulePage), "HRPayrollMasterData.aspx and HR imports\nTarget\nHRPayrollMasterDataPage"),
                     ("USER PERMISSIONS", nameof(MigrationModulePage), "UserPermissions.aspx\nTarget\nUserPermissionsPage"),
                     ("DOWNLOAD TEMPLATES", nameof(MigrationModulePage), "DownloadTemplates.aspx\nTarget\nDownloadTemplatesPage"),
                     ("CONFIGURATION", nameof(SettingsPage), "API Server URL"),
                 })
        {
            var screen = phone.Run("tap " + button).ReplaceLineEndings("\n");
            Assert.StartsWith("== " + page, screen);
            Assert.Contains(shown, screen);
            // Going back to ModulesPage makes each tap start from the same menu.
            Assert.StartsWith("== ModulesPage", phone.Run("back"));
        }
    }
}
