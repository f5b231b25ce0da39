// Stand-in for the WelbeLix API: the data it serves, loaded from seed.json and changed by the calls.
using System.Text.Json;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.ApiStandIn;

public sealed record User(string UserName, string Password, string FullName, List<string> Rights);
public sealed record Item(string ItemNumber, string Barcode, string DescriptionEnglish, string DescriptionArabic, decimal Price, string CurrencyCode, string Unit);
public sealed record Vendor(string Company, string VendorAccount, string VendorName, List<string> ApprovedItems);
public sealed record Warehouse(string Company, string WarehouseId, string WarehouseName, string SiteId);
public sealed record EntityRow(string Company, Dictionary<string, string> Fields);

public sealed class Order
{
    public string Company { get; set; } = "";
    public string PurchaseOrderNumber { get; set; } = "";
    public string PurchaseOrderName { get; set; } = "";
    public string VendorAccount { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string WarehouseId { get; set; } = "";
    public DateTime? OrderDate { get; set; }
    public List<OrderLine> Lines { get; set; } = [];
}

public sealed class OrderLine
{
    public decimal LineNumber { get; set; }
    public string ItemNumber { get; set; } = "";
    public decimal OrderedQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public string? Unit { get; set; }
    public string? SiteId { get; set; }
    public string? WarehouseId { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
}

/// <summary>
/// A failed call: the status it answers with and the message ApiClient shows.
/// </summary>
public sealed class StandInError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class Store
{
    public List<User> Users { get; set; } = [];
    public List<CompanyDto> Companies { get; set; } = [];
    public List<Item> Items { get; set; } = [];
    public List<Vendor> Vendors { get; set; } = [];
    public List<Warehouse> Warehouses { get; set; } = [];
    public List<Order> PurchaseOrders { get; set; } = [];
    public Dictionary<string, List<EntityRow>> Entities { get; set; } = [];

    public Dictionary<string, User> Tokens { get; } = [];
    public List<ShelfLabelItemDto> Labels { get; } = [];

    public static Store Load(string path) =>
        JsonSerializer.Deserialize<Store>(File.ReadAllText(path), JsonSerializerOptions.Web)
        ?? throw new InvalidDataException("Empty seed file: " + path);

    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static StandInError NotFound(string message) => new(404, message);
    static StandInError BadRequest(string message) => new(400, message);

    public LoginResponse Login(LoginRequest request)
    {
        var user = Users.FirstOrDefault(u => Same(u.UserName, request.UserName) && u.Password == request.Password)
                   ?? throw new StandInError(401, "Wrong user name or password.");
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = user;
        return new LoginResponse(token, user.UserName, user.FullName, user.Rights);
    }

    public Item ItemByNumber(string itemNumber) =>
        Items.FirstOrDefault(i => Same(i.ItemNumber, itemNumber)) ?? throw NotFound($"Item {itemNumber} was not found.");

    public Item ItemByBarcode(string barcode) =>
        Items.FirstOrDefault(i => i.Barcode == barcode) ?? throw NotFound($"Barcode {barcode} was not found.");

    public Item ItemByNumberOrBarcode(string value) =>
        Items.FirstOrDefault(i => Same(i.ItemNumber, value) || i.Barcode == value) ?? throw NotFound($"No item has the number or barcode {value}.");

    public Vendor VendorOf(string company, string vendorAccount) =>
        Vendors.FirstOrDefault(v => Same(v.Company, company) && Same(v.VendorAccount, vendorAccount))
        ?? throw NotFound($"Vendor {vendorAccount} was not found in {company}.");

    public IEnumerable<Order> OrdersOf(string company) => PurchaseOrders.Where(o => Same(o.Company, company));

    public Order OrderOf(string company, string number) =>
        OrdersOf(company).FirstOrDefault(o => Same(o.PurchaseOrderNumber, number))
        ?? throw NotFound($"Purchase order {number} was not found in {company}.");

    public IEnumerable<EntityRow> RowsOf(string entity, string company)
    {
        if (Same(entity, "ReleasedProductsV2"))
            return Items.Select(i => new EntityRow(company, new Dictionary<string, string>
            {
                ["ItemNumber"] = i.ItemNumber, ["ProductName"] = i.DescriptionEnglish, ["Barcode"] = i.Barcode,
                ["PurchaseUnitSymbol"] = i.Unit, ["SalesPrice"] = i.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            }));
        var key = Entities.Keys.FirstOrDefault(k => Same(k, entity)) ?? throw NotFound($"Entity {entity} is not available.");
        return Entities[key].Where(r => Same(r.Company, company));
    }

    // A received order is one whose every line is fully received; the rest wait for goods.
    public static string StatusOf(Order order) =>
        order.Lines.Count > 0 && order.Lines.All(l => l.ReceivedQuantity >= l.OrderedQuantity) ? "Received" : "Backorder";

    public PurchaseOrderDto ToDto(Order o) => new(o.Company, o.PurchaseOrderNumber, o.PurchaseOrderName, o.VendorAccount,
        Vendors.FirstOrDefault(v => Same(v.Company, o.Company) && Same(v.VendorAccount, o.VendorAccount))?.VendorName ?? "",
        StatusOf(o), o.CurrencyCode, o.SiteId, o.WarehouseId, o.OrderDate);

    public PurchaseOrderDetailsDto Details(Order o) => new(ToDto(o), o.Lines.Select(l => new PurchaseOrderLineDto(
        l.LineNumber, l.ItemNumber, Items.FirstOrDefault(i => Same(i.ItemNumber, l.ItemNumber))?.DescriptionEnglish ?? "",
        l.OrderedQuantity, l.ReceivedQuantity, l.OrderedQuantity - l.ReceivedQuantity,
        l.Unit ?? ItemByNumber(l.ItemNumber).Unit, l.PurchasePrice, l.SiteId ?? o.SiteId, l.WarehouseId ?? o.WarehouseId, l.RequestedDeliveryDate)).ToList());

    public DashboardDto Dashboard(string company)
    {
        var orders = OrdersOf(company).Select(StatusOf).ToList();
        int Count(string entity) => Entities.TryGetValue(entity, out var rows) ? rows.Count(r => Same(r.Company, company)) : 0;
        return new DashboardDto(orders.Count, orders.Count(s => s == "Backorder"), orders.Count(s => s == "Received"),
            Count("SalesOrderHeadersV2"), Count("TransferOrderHeaders"));
    }

    public IEnumerable<PurchaseOrderDto> SearchOrders(string company, string? search) =>
        OrdersOf(company).Select(ToDto).Where(o => string.IsNullOrWhiteSpace(search)
            || new[] { o.PurchaseOrderNumber, o.VendorAccount, o.VendorName, o.PurchaseOrderName }
                .Any(f => f.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)));

    public PurchaseOrderWriteResultDto CreateOrder(PurchaseOrderCreateRequest r)
    {
        VendorOf(r.Company, r.VendorAccount);
        var number = r.PurchaseOrderNumber;
        if (string.IsNullOrWhiteSpace(number))
        {
            var last = PurchaseOrders.Select(o => int.TryParse(o.PurchaseOrderNumber.Replace("PO-", ""), out var n) ? n : 0).DefaultIfEmpty().Max();
            number = $"PO-{last + 1:000000}";
        }
        else if (PurchaseOrders.Any(o => Same(o.PurchaseOrderNumber, number)))
            throw BadRequest($"Purchase order {number} already exists.");
        PurchaseOrders.Add(new Order
        {
            Company = r.Company, PurchaseOrderNumber = number, PurchaseOrderName = r.PurchaseOrderName ?? "", VendorAccount = r.VendorAccount,
            CurrencyCode = r.CurrencyCode ?? "", SiteId = r.SiteId ?? "", WarehouseId = r.WarehouseId ?? "", OrderDate = r.RequestedDeliveryDate ?? DateTime.Today
        });
        return new PurchaseOrderWriteResultDto(true, number, null, $"Purchase order {number} created.");
    }

    public PurchaseOrderWriteResultDto UpdateOrder(string number, PurchaseOrderUpdateRequest r)
    {
        var o = OrderOf(r.Company, number);
        o.PurchaseOrderName = r.PurchaseOrderName ?? o.PurchaseOrderName;
        o.CurrencyCode = r.CurrencyCode ?? o.CurrencyCode;
        o.SiteId = r.SiteId ?? o.SiteId;
        o.WarehouseId = r.WarehouseId ?? o.WarehouseId;
        o.OrderDate = r.RequestedDeliveryDate ?? o.OrderDate;
        return new PurchaseOrderWriteResultDto(true, o.PurchaseOrderNumber, null, $"Purchase order {o.PurchaseOrderNumber} updated.");
    }

    public PurchaseOrderWriteResultDto AddLine(string number, PurchaseOrderLineCreateRequest r)
    {
        var o = OrderOf(r.Company, number);
        var item = ItemByNumber(r.ItemNumber);
        if (r.Quantity <= 0) throw BadRequest("Quantity must be greater than zero.");
        var line = new OrderLine
        {
            LineNumber = o.Lines.Select(l => Math.Floor(l.LineNumber)).DefaultIfEmpty().Max() + 1, ItemNumber = item.ItemNumber, OrderedQuantity = r.Quantity,
            Unit = string.IsNullOrWhiteSpace(r.Unit) ? item.Unit : r.Unit, PurchasePrice = r.PurchasePrice == 0 ? item.Price : r.PurchasePrice,
            SiteId = string.IsNullOrWhiteSpace(r.SiteId) ? null : r.SiteId, WarehouseId = string.IsNullOrWhiteSpace(r.WarehouseId) ? null : r.WarehouseId,
            RequestedDeliveryDate = r.RequestedDeliveryDate
        };
        o.Lines.Add(line);
        return new PurchaseOrderWriteResultDto(true, o.PurchaseOrderNumber, line.LineNumber, $"Line {line.LineNumber:0.##} added to {o.PurchaseOrderNumber}.");
    }

    OrderLine LineOf(Order o, decimal lineNumber) =>
        o.Lines.FirstOrDefault(l => l.LineNumber == lineNumber) ?? throw NotFound($"Line {lineNumber:0.##} was not found on {o.PurchaseOrderNumber}.");

    public PurchaseOrderWriteResultDto UpdateLine(string number, decimal lineNumber, PurchaseOrderLineUpdateRequest r)
    {
        var o = OrderOf(r.Company, number);
        var line = LineOf(o, lineNumber);
        if (r.Quantity <= 0) throw BadRequest("Quantity must be greater than zero.");
        if (r.Quantity < line.ReceivedQuantity) throw BadRequest($"Quantity cannot be below the {line.ReceivedQuantity:0.##} already received.");
        line.OrderedQuantity = r.Quantity;
        if (!string.IsNullOrWhiteSpace(r.Unit)) line.Unit = r.Unit;
        line.PurchasePrice = r.PurchasePrice;
        if (!string.IsNullOrWhiteSpace(r.SiteId)) line.SiteId = r.SiteId;
        if (!string.IsNullOrWhiteSpace(r.WarehouseId)) line.WarehouseId = r.WarehouseId;
        line.RequestedDeliveryDate = r.RequestedDeliveryDate;
        return new PurchaseOrderWriteResultDto(true, o.PurchaseOrderNumber, lineNumber, $"Line {lineNumber:0.##} of {o.PurchaseOrderNumber} updated.");
    }

    public PurchaseOrderWriteResultDto DeleteLine(string company, string number, decimal lineNumber)
    {
        var o = OrderOf(company, number);
        var line = LineOf(o, lineNumber);
        if (line.ReceivedQuantity > 0) throw BadRequest($"Line {lineNumber:0.##} has received quantity and cannot be deleted.");
        o.Lines.Remove(line);
        return new PurchaseOrderWriteResultDto(true, o.PurchaseOrderNumber, lineNumber, $"Line {lineNumber:0.##} deleted from {o.PurchaseOrderNumber}.");
    }

    public ReceiveValidationDto ValidateReceipt(ReceiveRequest r)
    {
        var o = OrderOf(r.Company, r.PurchaseOrderNumber);
        var results = r.Lines.Select(x =>
        {
            var line = o.Lines.FirstOrDefault(l => l.LineNumber == x.LineNumber);
            var remaining = line is null ? 0 : line.OrderedQuantity - line.ReceivedQuantity;
            return x.Quantity == 0 ? new ReceiveLineValidationDto(x.LineNumber, "Skipped", "Nothing to receive.")
                : line is null ? new ReceiveLineValidationDto(x.LineNumber, "Error", $"Line {x.LineNumber:0.##} is not on {o.PurchaseOrderNumber}.")
                : !Same(line.ItemNumber, x.ItemNumber) ? new ReceiveLineValidationDto(x.LineNumber, "Error", $"Item {x.ItemNumber} is not on line {x.LineNumber:0.##}.")
                : x.Quantity < 0 ? new ReceiveLineValidationDto(x.LineNumber, "Error", "Quantity cannot be negative.")
                : x.Quantity > remaining ? new ReceiveLineValidationDto(x.LineNumber, "Error", $"Quantity {x.Quantity:0.##} is above the remaining {remaining:0.##}.")
                : new ReceiveLineValidationDto(x.LineNumber, "OK", $"Ready to receive {x.Quantity:0.##}.");
        }).ToList();
        int Count(string status) => results.Count(x => x.Status == status);
        return new ReceiveValidationDto($"{Count("OK")} OK, {Count("Error")} error(s), {Count("Skipped")} skipped. Nothing was posted.", results);
    }

    public ShelfLabelItemDto SaveLabel(ShelfLabelSaveRequest r, int? id = null)
    {
        if (string.IsNullOrWhiteSpace(r.BatchNo) || string.IsNullOrWhiteSpace(r.Barcode) || string.IsNullOrWhiteSpace(r.ItemId))
            throw BadRequest("Batch number, barcode and item are required.");
        if (r.Copies is < 1 or > 99) throw BadRequest("Copies must be between 1 and 99.");
        var old = id is null ? null : Labels.FirstOrDefault(l => l.Id == id) ?? throw NotFound($"Label {id} was not found.");
        var label = new ShelfLabelItemDto(old?.Id ?? Labels.Select(l => l.Id).DefaultIfEmpty().Max() + 1, r.Company, r.BatchNo, r.Barcode, r.ItemId,
            r.DescriptionArabic, r.DescriptionEnglish, r.Price, r.CurrencyCode, r.Copies, old?.DateAdded ?? DateTime.Now);
        if (old is not null) Labels.Remove(old);
        Labels.Add(label);
        return label;
    }

    public ApiResult DeleteLabel(int id)
    {
        var label = Labels.FirstOrDefault(l => l.Id == id) ?? throw NotFound($"Label {id} was not found.");
        Labels.Remove(label);
        return new ApiResult(true, $"Label {id} deleted.");
    }

    public ShelfLabelBatchResultDto Batch(string company, string batchNo)
    {
        var items = Labels.Where(l => Same(l.Company, company) && l.BatchNo == batchNo).OrderBy(l => l.Id).ToList();
        if (items.Count == 0) throw NotFound($"Batch {batchNo} was not found.");
        return new ShelfLabelBatchResultDto(batchNo, items, items.Count, items.Sum(l => l.Copies));
    }

    public IEnumerable<ShelfLabelBatchDto> Batches(string company, int top) =>
        Labels.Where(l => Same(l.Company, company)).GroupBy(l => l.BatchNo)
            .Select(g => new ShelfLabelBatchDto(g.Key, company, g.Count(), g.Sum(l => l.Copies), g.Max(l => l.DateAdded)))
            .OrderByDescending(b => b.LastUpdated).Take(top);

    public ApiResult DeleteBatch(string company, string batchNo)
    {
        var count = Batch(company, batchNo).ItemCount;
        Labels.RemoveAll(l => Same(l.Company, company) && l.BatchNo == batchNo);
        return new ApiResult(true, $"Batch {batchNo} deleted ({count} labels).");
    }
}
