/*
 * Exercises the purchase order screens on the Phone device against the API that StandIn starts. It
 * covers the order list and its search, header and line edits, the print preview and share,
 * receiving, and the all-modules entity browser. Most tests start the API, open an order through
 * OrderPhone, run text commands and assert on the returned screen text. Tests that switch to a
 * comma culture reset it in finally, so later tests read numbers with the default culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WelbeLix.DeviceHost;

namespace WelbeLix.Tests;

/// <summary>
/// Purchase orders, receiving and the entity browser, run on the stand-in device.
/// </summary>
public class OrderJobsTests
{
    /// <summary>
    /// Signs in, searches the order list for one order number and selects the first result, leaving
    /// the phone on that order's page. The caller owns the returned phone and disposes it.
    /// </summary>
    private static Phone OrderPhone(string order)
    {
        var phone = StandIn.SignedInPhone();
        phone.Run("tap PURCHASE ORDERS");
        phone.Run("type SearchEntry " + order);
        phone.Run("tap Search");
        phone.Run("select 1");
        return phone;
    }

    [Fact]
    public async Task OrderListSearchesRefreshesAndOpensAnOrder()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = StandIn.SignedInPhone();

        var list = phone.Run("tap PURCHASE ORDERS");
        // The unfiltered list is expected to hold three orders.
        Assert.Contains("3 orders", list);
        Assert.Contains("3. PO-000103 | Received | V-100 | Nile Foods", list);
        // The lower-case number must still find the order, so the search is expected to ignore
        // case.
        phone.Run("type SearchEntry po-000103");
        // Line endings are normalised so that the check that the count line is directly followed
        // by the first row holds on any platform.
        Assert.Contains("1 orders\n1. PO-000103", phone.Run("enter SearchEntry").ReplaceLineEndings("\n"));
        phone.Run("type SearchEntry DELTA");
        // Refresh reuses the text in SearchEntry, which here matches a vendor name rather than an
        // order number.
        var byVendor = phone.Run("tap Refresh");
        Assert.Contains("1 orders", byVendor);
        Assert.Contains("1. PO-000102 | Backorder | V-200 | Delta Oils & Fats", byVendor);
        Assert.Contains("Manage PO-000102", phone.Run("select 1"));
    }

    [Fact]
    public async Task HeaderSaveAsksFirstAndStoresTheChanges()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = OrderPhone("PO-000101");
        // The two arrays pair up by index: after each command in changes runs, the matching entry
        // of shown should appear on screen.
        string[] changes = ["type NameEntry Dry goods week 51", "type CurrencyEntry USD", "type SiteEntry ALX", "type WarehouseEntry WH-02", "date DeliveryDate 2026-12-20"];
        string[] shown = ["[NameEntry: Dry goods week 51]", "[CurrencyEntry: USD]", "[SiteEntry: ALX]", "[WarehouseEntry: WH-02]", "[DeliveryDate: 2026-12-20]"];

        foreach (var change in changes) phone.Run(change);
        Assert.Contains("!! ALERT Update Purchase Order", phone.Run("tap Save"));
        // Cancelling the confirmation must leave the stored order unchanged, which the Refresh
        // below shows by bringing back the old name.
        phone.Run("answer CANCEL");
        Assert.Contains("[NameEntry: Weekly dry goods]", phone.Run("tap Refresh"));

        // Refresh reloaded the old values, so every change is typed again before the real save.
        foreach (var change in changes) phone.Run(change);
        phone.Run("tap Save");
        Assert.Contains("Purchase order PO-000101 updated.", phone.Run("answer SAVE"));
        // OK on the success alert reloads the order, so this screen shows what the server stored.
        var reloaded = phone.Run("answer OK");
        Assert.All(shown, s => Assert.Contains(s, reloaded));
    }

    [Fact]
    public async Task LinesAreAddedEditedAndDeleted()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = OrderPhone("PO-000101");

        phone.Run("tap Add Line");
        phone.Run("type BarcodeEntry 6221000000055");
        // Entering the barcode resolves it to an item number before the line is added.
        Assert.Contains("[ItemEntry: A1005]", phone.Run("enter BarcodeEntry"));
        phone.Run("type QuantityEntry 0");
        Assert.Contains("Enter a valid quantity greater than zero.", phone.Run("tap ADD LINE"));
        phone.Run("type QuantityEntry 7");
        phone.Run("date DeliveryDate 2026-12-20");
        phone.Run("tap ADD LINE");
        // The new line is expected to be numbered 4, after the order's existing lines.
        Assert.Contains("Line 4 added to PO-000101.", phone.Run("answer SAVE"));
        Assert.Contains("4. A1005 | 4 | Pasta 400g | 7 | 0", phone.Run("answer OK"));

        // Selecting a row opens that line's edit page. The price there was never typed, so it is
        // the one the line was given when it was added.
        var edit = phone.Run("select 4");
        Assert.Contains("Edit Line 4", edit);
        Assert.Contains("[QuantityEntry: 7]", edit);
        Assert.Contains("[PriceEntry: 18.75]", edit);
        Assert.Contains("[DeliveryDate: 2026-12-20]", edit);
        phone.Run("type QuantityEntry 9");
        phone.Run("tap SAVE LINE CHANGES");
        phone.Run("answer SAVE");
        Assert.Contains("4. A1005 | 4 | Pasta 400g | 9 | 0", phone.Run("answer OK"));

        // Reopening the line after the quantity save checks that the delivery date survived it.
        Assert.Contains("[DeliveryDate: 2026-12-20]", phone.Run("select 4"));
        phone.Run("tap DELETE LINE");
        phone.Run("answer DELETE");
        Assert.DoesNotContain("4. A1005", phone.Run("answer OK"));

        // Back on the order list, another order is opened. Its first line is expected to have no
        // DELETE LINE button.
        phone.Run("back");
        phone.Run("type SearchEntry PO-000102");
        phone.Run("tap Search");
        phone.Run("select 1");
        // The first select opens the order and this second one opens its first line.
        Assert.DoesNotContain("<DELETE LINE>", phone.Run("select 1"));
    }

    [Fact]
    public async Task LineEditReadsCommaDecimalsOnACommaLocale()
    {
        await using var standIn = await StandIn.StartAsync();
        // de-DE writes decimals with a comma, so the edit page must read 2,5 and 18,75 with the
        // current culture. The reloaded page then shows the values with a dot.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            using var phone = OrderPhone("PO-000101");
            phone.Run("select 1");
            phone.Run("type QuantityEntry 2,5");
            phone.Run("type PriceEntry 18,75");
            phone.Run("tap SAVE LINE CHANGES");
            phone.Run("answer SAVE");
            phone.Run("answer OK");
            var edit = phone.Run("select 1");
            Assert.Contains("[QuantityEntry: 2.5]", edit);
            Assert.Contains("[PriceEntry: 18.75]", edit);
        }
        finally
        {
            // Reset in finally so later tests in the same process start from the default culture
            // even when an assertion above fails.
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
    }

    [Fact]
    public async Task PrintPreviewShowsTheOrderEncoded()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = OrderPhone("PO-000102");

        // The screen text of the WebView is its HTML with tags stripped and entities decoded, so
        // the ampersand and angle brackets appear plain here.
        var preview = phone.Run("tap Print").ReplaceLineEndings("\n");
        Assert.Contains("Vendor: V-200 - Delta Oils & Fats", preview);
        Assert.Contains("Company: WLX", preview);
        Assert.Contains("1 | A1003 | Olive Oil 750ml | 24.00 | btl | 170.00 |", preview);
        Assert.Contains("2 | A1004 | Black Tea <100 bags> | 12.00 | box | 58.00 |", preview);
        // The raw HTML is read from the page itself to check that the same names are
        // entity-encoded there.
        var html = ((HtmlWebViewSource)phone.CurrentPage.FindByName<WebView>("ReportWebView").Source).Html;
        Assert.Contains("Delta Oils &amp; Fats", html);
        Assert.Contains("Black Tea &lt;100 bags&gt;", html);

        var shared = phone.Run("tap SHARE");
        Assert.DoesNotContain("CRASH", shared);
        // Share is expected to print a line naming the file. The regex takes the path after the
        // colon, and that file must hold exactly the previewed HTML.
        var file = Regex.Match(shared, "SHARE Purchase Order PO-000102: (.+)").Groups[1].Value.TrimEnd();
        Assert.Equal("PurchaseOrder_PO-000102.html", Path.GetFileName(file));
        Assert.Equal(html, File.ReadAllText(file));
    }

    [Fact]
    public async Task ReceivingMatchesScansAndValidates()
    {
        await using var standIn = await StandIn.StartAsync();
        using (var fromOrder = OrderPhone("PO-000102"))
        {
            var open = fromOrder.Run("tap Receive");
            // Only lines still open on the order are listed, and A1004 is expected not to be among
            // them.
            Assert.Contains("1 open lines", open);
            Assert.DoesNotContain("A1004", open);
            // FULL sets the line's receive quantity to its remaining amount, 14.
            Assert.Contains("[Receive now: 14]", fromOrder.Run("tap 1 FULL"));
            fromOrder.Run("type 1 Receive now 20");
            var validated = fromOrder.Run("tap VALIDATE");
            // 20 is above the remaining 14, so validation reports an error and posts nothing.
            Assert.Contains("Error: Quantity 20 is above the remaining 14.", validated);
            Assert.Contains("0 OK, 1 error(s), 0 skipped. Nothing was posted.", validated);
        }

        using var phone = StandIn.SignedInPhone();
        phone.Run("tap PURCHASE RECEIVING");
        // Posting from the receiving page is expected to be blocked by an alert, which OK then
        // dismisses.
        Assert.Contains("!! ALERT Posting protected", phone.Run("tap POST"));
        phone.Run("answer OK");
        phone.Run("type PoEntry PO-000101");
        Assert.Contains("3 open lines", phone.Run("tap LOAD"));
        phone.Run("type BarcodeEntry 6221000000024");
        var single = phone.Run("enter BarcodeEntry");
        // A barcode that matches exactly one open line selects it and fills in its remaining 30.
        Assert.Contains("Matched line 2: A1002. Quantity set to remaining.", single);
        Assert.Contains("2. #2  A1002 | Sugar 1kg | Ordered 30 • Received 0 • Remaining 30 pcs | [Receive now: 30]", single);
        phone.Run("type BarcodeEntry 6221000000017");
        // A1001 sits on two open lines, so the lookup cannot choose one and reports the count
        // instead.
        Assert.Contains("A1001 exists on 2 open PO lines.", phone.Run("tap FIND"));
        phone.Run("type BarcodeEntry A1005");
        Assert.Contains("Item A1005 is not an open line on this PO.", phone.Run("tap FIND"));
        Assert.Contains("1 OK, 0 error(s), 2 skipped.", phone.Run("tap VALIDATE"));
    }

    [Fact]
    public async Task EntityBrowserShowsEachModulesRows()
    {
        // This is not declared with await using, because the API is stopped partway through to see
        // how the browser copes with a lost server.
        var standIn = await StandIn.StartAsync();
        using var phone = StandIn.SignedInPhone();
        phone.Run("tap ALL MODULES");

        // Each tuple names a module button, the record count it should show and a run of field
        // names and values from one of its rows.
        foreach (var (button, count, field) in new[]
                 {
                     ("TRANSFER ORDERS", 2, "TransferOrderNumber | TO-0001"),
                     ("SALES ORDERS", 3, "SalesOrderNumber | SO-0003"),
                     ("STOCK TAKE / STOCK COUNT", 1, "JournalNumber | IC-0001 | Description | Monthly count Main Store"),
                     ("INVENTORY MASTER DATA", 6, "ItemNumber | A1006 | ProductName | Lentils 500g"),
                 })
        {
            var screen = phone.Run("tap " + button);
            Assert.Contains($"{count} record(s) • Company WLX", screen);
            Assert.Contains(field, screen);
            phone.Run("back");
        }

        phone.Run("tap SALES ORDERS");
        await standIn.DisposeAsync();
        // With the API gone, refresh must show the connection error and drop the rows shown
        // before.
        var refreshed = phone.Run("tap ↻");
        Assert.Contains("Connection refused", refreshed);
        Assert.DoesNotContain("SO-0001", refreshed);
    }
}
