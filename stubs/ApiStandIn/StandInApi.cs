// Stand-in for the WelbeLix API: the routes the app calls, answered from the in-memory Store.
using System.Globalization;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.ApiStandIn;

public static class StandInApi
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));

        // One call at a time reads or changes the data; a failure answers with its status and {"message": ...}.
        IResult Run(Func<object> action)
        {
            try
            {
                lock (store)
                {
                    var result = action();
                    return result as IResult ?? Results.Ok(result);
                }
            }
            catch (StandInError e) { return Results.Json(new { message = e.Message }, statusCode: e.Status); }
        }
        static decimal LineNumber(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
            ? n : throw new StandInError(400, $"{value} is not a line number.");

        // Every D365 and shelf label call needs the bearer token that login gave.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api/d365") || path.StartsWithSegments("/api/shelf-label"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                bool known;
                lock (store) known = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && store.Tokens.ContainsKey(header[7..].Trim());
                if (!known)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { message = "Sign in first: the request has no valid token." });
                    return;
                }
            }
            await next(context);
        });

        app.MapGet("/health", () => Results.Ok(new { status = "Healthy" }));
        app.MapPost("/api/auth/login", (LoginRequest r) => Run(() => string.IsNullOrWhiteSpace(r.UserName) || string.IsNullOrEmpty(r.Password)
            ? throw new StandInError(400, "User name and password are required.") : store.Login(r)));
        app.MapGet("/api/diagnostics/d365", () => Run(() =>
            new D365DiagnosticDto(true, true, "WelbeLix API stand-in", store.Companies.Count, $"{store.Companies.Count} companies found.")));

        var d365 = app.MapGroup("/api/d365");
        d365.MapGet("/companies", () => Run(() => store.Companies));
        d365.MapGet("/dashboard", (string? company) => Run(() => store.Dashboard(company ?? "")));
        d365.MapGet("/purchase-orders", (string? company, string? search) => Run(() => store.SearchOrders(company ?? "", search).ToList()));
        d365.MapGet("/purchase-orders/{po}", (string po, string? company) => Run(() => store.Details(store.OrderOf(company ?? "", po))));
        d365.MapPost("/purchase-orders", (PurchaseOrderCreateRequest r) => Run(() => store.CreateOrder(r)));
        d365.MapPatch("/purchase-orders/{po}", (string po, PurchaseOrderUpdateRequest r) => Run(() => store.UpdateOrder(po, r)));
        d365.MapPost("/purchase-orders/{po}/lines", (string po, PurchaseOrderLineCreateRequest r) => Run(() => store.AddLine(po, r)));
        d365.MapPatch("/purchase-orders/{po}/lines/{line}", (string po, string line, PurchaseOrderLineUpdateRequest r) =>
            Run(() => store.UpdateLine(po, LineNumber(line), r)));
        d365.MapDelete("/purchase-orders/{po}/lines/{line}", (string po, string line, string? company) =>
            Run(() => store.DeleteLine(company ?? "", po, LineNumber(line))));
        d365.MapGet("/barcode/{barcode}", (string barcode) => Run(() => new BarcodeLookupDto(store.ItemByBarcode(barcode).ItemNumber)));
        d365.MapGet("/purchase-order/setup/warehouses", (string? company) => Run(() => store.Warehouses
            .Where(w => Store.Same(w.Company, company)).Select(w => new WarehouseDto(w.WarehouseId, w.WarehouseName, w.SiteId)).ToList()));
        d365.MapGet("/purchase-order/setup/vendor/{vendor}", (string vendor, string? company) => Run(() =>
        {
            var v = store.VendorOf(company ?? "", vendor);
            return new VendorSetupDto(v.VendorAccount, v.VendorName, v.ApprovedItems.Select(store.ItemByNumber)
                .Select(i => new VendorItemDto(i.ItemNumber, i.Barcode, i.DescriptionEnglish)).ToList());
        }));
        d365.MapGet("/purchase-order/resolve-item/{value}", (string value) => Run(() =>
        {
            var i = store.ItemByNumberOrBarcode(value);
            return new ItemLookupDto(value, i.ItemNumber, i.DescriptionEnglish, i.Barcode);
        }));
        d365.MapGet("/purchase-order/import/template", (string? company) => Results.File(PurchaseOrderImport.Template(),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"PurchaseOrder_Import_Template_{company}.xlsx"));
        d365.MapPost("/purchase-order/import/read", async (HttpRequest request) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null) return Run(() => throw new StandInError(400, "Upload the workbook in the form field 'file'."));
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            stream.Position = 0;
            return Run(() => PurchaseOrderImport.Read(stream));
        });
        d365.MapPost("/purchase-order/import/validate", (PurchaseOrderImportValidationRequest r) => Run(() => PurchaseOrderImport.Validate(store, r.Company, r.Rows)));
        d365.MapPost("/purchase-order/import/execute", (PurchaseOrderImportRequest r) => Run(() => PurchaseOrderImport.Execute(store, r.Company, r.Rows)));
        d365.MapPost("/receiving/validate", (ReceiveRequest r) => Run(() => store.ValidateReceipt(r)));
        d365.MapGet("/entity/{entity}", (string entity, string? company, int? top) => Run(() =>
            store.RowsOf(entity, company ?? "").Take(top ?? 100).Select(r => new GenericEntityRowDto(r.Fields)).ToList()));

        var labels = app.MapGroup("/api/shelf-label");
        labels.MapGet("/lookup", (string? company, string? barcode) => Run(() =>
        {
            var i = store.ItemByBarcode(barcode ?? "");
            return new ShelfLabelLookupDto(company ?? "", i.Barcode, i.ItemNumber, i.DescriptionArabic, i.DescriptionEnglish, i.Price, i.CurrencyCode);
        }));
        labels.MapPost("/items", (ShelfLabelSaveRequest r) => Run(() => store.SaveLabel(r)));
        labels.MapPut("/items/{id:int}", (int id, ShelfLabelSaveRequest r) => Run(() => store.SaveLabel(r, id)));
        labels.MapDelete("/items/{id:int}", (int id) => Run(() => store.DeleteLabel(id)));
        labels.MapGet("/batches", (string? company, int? top) => Run(() => store.Batches(company ?? "", top ?? 20).ToList()));
        labels.MapGet("/batches/{batch}", (string batch, string? company) => Run(() => store.Batch(company ?? "", batch)));
        labels.MapDelete("/batches/{batch}", (string batch, string? company) => Run(() => store.DeleteBatch(company ?? "", batch)));
        return app;
    }
}
