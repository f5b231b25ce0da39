// Stand-in for the WelbeLix API: the purchase order Excel import (template, read, validate, execute).
using System.Globalization;
using ClosedXML.Excel;
using WelbeLix.Shared.Contracts;
using static WelbeLix.ApiStandIn.Store;

namespace WelbeLix.ApiStandIn;

public static class PurchaseOrderImport
{
    // The fields of PurchaseOrderImportRowDto that a user fills, in sheet order.
    static readonly string[] Columns =
        ["OrderGroup", "VendorAccount", "PurchaseOrderName", "CurrencyCode", "SiteId", "WarehouseId", "ItemNumber", "Quantity", "PurchasePrice", "PurchaseUnit", "Description"];

    public static byte[] Template()
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("PurchaseOrders");
        for (var i = 0; i < Columns.Length; i++) sheet.Cell(1, i + 1).Value = Columns[i];
        sheet.Row(1).Style.Font.Bold = true;
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    public static List<PurchaseOrderImportRowDto> Read(Stream file)
    {
        XLWorkbook workbook;
        try { workbook = new XLWorkbook(file); }
        catch (Exception) { throw new StandInError(400, "The file is not an Excel workbook."); }
        using var _ = workbook;
        var sheet = workbook.Worksheets.First();
        var header = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        var missing = Columns.Where(c => !header.ContainsKey(c)).ToList();
        if (missing.Count > 0) throw new StandInError(400, "The sheet has no column " + string.Join(", ", missing) + ".");
        return sheet.RowsUsed().Where(r => r.RowNumber() > 1 && !r.IsEmpty()).Select(r =>
        {
            string Text(string column) => r.Cell(header[column]).GetString().Trim();
            decimal Number(string column) => decimal.TryParse(Text(column), NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;
            return new PurchaseOrderImportRowDto(r.RowNumber(), Text("OrderGroup"), Text("VendorAccount"), Text("PurchaseOrderName"), Text("CurrencyCode"),
                Text("SiteId"), Text("WarehouseId"), Text("ItemNumber"), Number("Quantity"), Number("PurchasePrice"), Text("PurchaseUnit"),
                Text("Description") is { Length: > 0 } d ? d : null, false, null);
        }).ToList();
    }

    public static PurchaseOrderImportValidationResultDto Validate(Store store, string company, IReadOnlyList<PurchaseOrderImportRowDto> rows)
    {
        var checkedRows = rows.Select(row =>
        {
            var reason =
                !store.Vendors.Any(v => Same(v.Company, company) && Same(v.VendorAccount, row.VendorAccount)) ? $"Unknown vendor {row.VendorAccount}."
                : !store.Items.Any(i => Same(i.ItemNumber, row.ItemNumber)) ? $"Unknown item {row.ItemNumber}."
                : !store.Warehouses.Any(w => Same(w.Company, company) && Same(w.WarehouseId, row.WarehouseId)) ? $"Unknown warehouse {row.WarehouseId}."
                : row.Quantity <= 0 ? "Quantity must be greater than zero."
                : null;
            return row with { IsValid = reason is null, ValidationMessage = reason ?? "OK" };
        }).ToList();
        var valid = checkedRows.Count(r => r.IsValid);
        return new PurchaseOrderImportValidationResultDto(valid, checkedRows.Count - valid, checkedRows, $"{valid} valid row(s), {checkedRows.Count - valid} invalid row(s).");
    }

    public static PurchaseOrderImportResultDto Execute(Store store, string company, IReadOnlyList<PurchaseOrderImportRowDto> rows)
    {
        int complete = 0, partial = 0, failed = 0;
        var messages = new List<string>();
        foreach (var group in Validate(store, company, rows).Rows.GroupBy(r => r.OrderGroup))
        {
            var valid = group.Where(r => r.IsValid).ToList();
            if (valid.Count == 0)
            {
                failed++;
                messages.Add($"Group {group.Key}: no order created; " + string.Join(" ", group.Select(r => $"Row {r.ExcelRowNumber}: {r.ValidationMessage}")));
                continue;
            }
            var first = valid[0];
            var warehouse = store.Warehouses.First(w => Same(w.Company, company) && Same(w.WarehouseId, first.WarehouseId));
            var order = store.CreateOrder(new PurchaseOrderCreateRequest(company, first.VendorAccount, first.PurchaseOrderName, first.CurrencyCode,
                string.IsNullOrWhiteSpace(first.SiteId) ? warehouse.SiteId : first.SiteId, warehouse.WarehouseId, null));
            foreach (var r in valid)
                store.AddLine(order.PurchaseOrderNumber, new PurchaseOrderLineCreateRequest(company, order.PurchaseOrderNumber, r.ItemNumber, r.Quantity,
                    r.PurchaseUnit, r.PurchasePrice, "", r.WarehouseId));
            if (valid.Count == group.Count()) complete++; else partial++;
            messages.Add($"Group {group.Key}: {order.PurchaseOrderNumber} created with {valid.Count} of {group.Count()} line(s).");
        }
        return new PurchaseOrderImportResultDto(complete, partial, failed, messages, $"{complete} complete, {partial} partial, {failed} failed order(s).");
    }
}
