/*
 * Calls the app's ApiClient directly against the API started by StandIn, covering jobs that have
 * no device page: the D365 diagnostic and the purchase order Excel import. It also covers how
 * failed calls become ApiException. Each test starts its own API and signs in through
 * StandIn.SignInAsync, which points the static ApiSettings.BaseUrl at that server, so every
 * ApiClient made afterwards calls it. The error test moves BaseUrl twice more, first to a bare
 * server and then to a closed port, and builds a fresh ApiClient after each move.
 */
using System.Net;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WelbeLix.Mobile.Services;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Tests;

/// <summary>
/// The jobs that only ApiClient offers, and ApiClient's error paths.
/// </summary>
public class ApiClientJobsTests
{
    [Fact]
    public async Task D365DiagnosticCountsTheCompanies()
    {
        await using var standIn = await StandIn.StartAsync();
        var (api, _) = await StandIn.SignInAsync();

        var result = await api.D365DiagnosticAsync();

        Assert.True(result.Connected);
        Assert.Equal(2, result.CompaniesFound);
    }

    [Fact]
    public async Task PurchaseOrderImportMakesAnOrderFromTheValidRows()
    {
        await using var standIn = await StandIn.StartAsync();
        var (api, _) = await StandIn.SignInAsync();

        var (bytes, fileName) = await api.DownloadPurchaseOrderTemplateAsync("WLX");
        Assert.Equal("PurchaseOrder_Import_Template_WLX.xlsx", fileName);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        using (var workbook = new XLWorkbook(new MemoryStream(bytes)))
        {
            var sheet = workbook.Worksheets.First();
            // Header cells of row 1 give the column number of each field name, so rows are filled
            // by name and do not depend on the template's column order.
            var columns = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
            void Fill(int row, string item, string quantity)
            {
                // Both rows share one order group, vendor, name, site and warehouse, so they are
                // meant to form one order. Only the item and quantity differ.
                foreach (var (column, value) in new[] { ("OrderGroup", "G1"), ("VendorAccount", "V-100"), ("PurchaseOrderName", "Imported weekly"),
                             ("CurrencyCode", "EGP"), ("SiteId", "CAI"), ("WarehouseId", "WH-01"), ("ItemNumber", item), ("Quantity", quantity),
                             ("PurchasePrice", "40"), ("PurchaseUnit", "pcs") })
                    sheet.Cell(row, columns[column]).Value = value;
            }
            Fill(2, "A1002", "6");
            // This item number is expected to be unknown, so the order can only be partly
            // imported.
            Fill(3, "NO-SUCH-ITEM", "2");
            workbook.SaveAs(path);
        }

        var rows = await api.ReadPurchaseOrderExcelAsync(path);
        // Row numbers follow the sheet: the header is row 1, so the two filled rows read back as 2
        // and 3.
        Assert.Equal([2, 3], rows.Select(r => r.ExcelRowNumber));
        var validation = await api.ValidatePurchaseOrderImportAsync(new PurchaseOrderImportValidationRequest("WLX", rows));
        Assert.Equal((1, 1), (validation.ValidRows, validation.InvalidRows));
        Assert.Contains("NO-SUCH-ITEM", validation.Rows.Single(r => !r.IsValid).ValidationMessage);
        var result = await api.ImportPurchaseOrdersAsync(new PurchaseOrderImportRequest("WLX", rows));
        // One good row and one bad row give (0, 1, 0): a single partial order, with no complete or
        // failed ones.
        Assert.Equal((0, 1, 0), (result.CompleteOrders, result.PartialOrders, result.FailedOrders));

        // The order is found by the name filled in above, and only the valid row became a line.
        var created = Assert.Single(await api.PurchaseOrdersAsync("WLX", "Imported weekly"));
        var details = await api.PurchaseOrderDetailsAsync("WLX", created.PurchaseOrderNumber);
        var line = Assert.Single(details.Lines);
        Assert.Equal(("A1002", 6m, 40m), (line.ItemNumber, line.OrderedQuantity, line.PurchasePrice));
    }

    [Fact]
    public async Task ErrorsShowTheServerMessageOrAFallback()
    {
        await using (var standIn = await StandIn.StartAsync())
        {
            var (api, _) = await StandIn.SignInAsync();
            // PO-404 is expected not to exist, so both the server's own message and the 404 status
            // must reach ApiException.
            var error = await Assert.ThrowsAsync<ApiException>(() => api.PurchaseOrderDetailsAsync("WLX", "PO-404"));
            Assert.Equal(("Purchase order PO-404 was not found in WLX.", HttpStatusCode.NotFound), (error.Message, error.StatusCode));
        }

        // An API that answers 401 with no body.
        await using (var bare = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]))
        {
            // Every login gets 401 with no body, whatever the credentials, so ApiClient has no
            // server message and must fall back to its own.
            bare.MapPost("/api/auth/login", () => Results.Unauthorized());
            await bare.StartAsync();
            ApiSettings.BaseUrl = bare.Urls.First() + "/";
            var api = new ApiClient(new AppSession());
            var error = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("admin", "admin123"));
            Assert.Equal("Invalid user name or password.", error.Message);
        }

        // Nothing listens on this port, so the call fails before any HTTP answer, and the message
        // must name the address that was tried.
        ApiSettings.BaseUrl = $"http://127.0.0.1:{ClosedPort()}/";
        var refused = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(new AppSession()).LoginAsync("admin", "admin123"));
        Assert.StartsWith("Cannot connect to the API at " + ApiSettings.BaseUrl, refused.Message);
    }

    public static int ClosedPort()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once, so
        // the returned port has nothing listening on it.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
