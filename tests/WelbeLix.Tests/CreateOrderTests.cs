/*
 * Walks the New purchase order page on the Phone device from an empty form to a saved order,
 * checking each validation message along the way. It then checks the details page of the created
 * order. Each Phone.Run command returns the screen as text, so every assertion is a substring of
 * that screen.
 */
namespace WelbeLix.Tests;

/// <summary>
/// The New button on the purchase order list, run on the stand-in device.
/// </summary>
public class CreateOrderTests
{
    [Fact]
    public async Task NewOrderIsCreatedWithItsDraftLines()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = StandIn.SignedInPhone();
        phone.Run("tap PURCHASE ORDERS");
        phone.Run("tap New");

        // With nothing filled in, the expected message is the vendor one.
        Assert.Contains("Load a vendor before creating the order.", phone.Run("tap CREATE PURCHASE ORDER"));
        phone.Run("type VendorEntry V-999");
        Assert.Contains("Vendor V-999 was not found in WLX.", phone.Run("tap LOAD VENDOR"));
        phone.Run("type VendorEntry V-100");
        Assert.Contains("Nile Foods", phone.Run("tap LOAD VENDOR"));
        // Picking the second entry of the item list fills ItemEntry with that item's number.
        Assert.Contains("[ItemEntry: A1002]", phone.Run("pick ItemPicker 2"));
        phone.Run("type QuantityEntry 0");
        Assert.Contains("Enter a valid quantity greater than zero.", phone.Run("tap ADD ITEM"));
        phone.Run("type QuantityEntry 5");
        phone.Run("tap ADD ITEM");
        phone.Run("type ItemEntry 6221000000055");
        // A barcode that is typed and entered is replaced by its item number.
        Assert.Contains("[ItemEntry: A1005]", phone.Run("enter ItemEntry"));
        // A fractional quantity is accepted and listed as 2.5 among the drafts.
        phone.Run("type QuantityEntry 2.5");
        var drafts = phone.Run("tap ADD ITEM");
        Assert.Contains("1. A1002 | 5 | Sugar 1kg", drafts);
        Assert.Contains("2. A1005 | 2.5 | Pasta 400g", drafts);
        Assert.Contains("Choose a warehouse before creating the order.", phone.Run("tap CREATE PURCHASE ORDER"));
        phone.Run("pick WarehousePicker 2");
        phone.Run("type NameEntry Created on phone");
        // Once vendor, lines and warehouse are set, Create asks for confirmation, and SAVE on that
        // alert creates the order.
        Assert.Contains("!! ALERT Create Purchase Order", phone.Run("tap CREATE PURCHASE ORDER"));
        Assert.Contains("Purchase order PO-000203 created.", phone.Run("answer SAVE"));

        var details = phone.Run("answer OK");
        Assert.Contains("Manage PO-000203", details);
        Assert.Contains("[WarehouseEntry: WH-02]", details);
        // On the details page the drafts appear in the order they were added, still with
        // quantities 5 and 2.5.
        Assert.Contains("1. A1002 | 1 | Sugar 1kg | 5 | 0", details);
        Assert.Contains("2. A1005 | 2 | Pasta 400g | 2.5 | 0", details);
        Assert.StartsWith("== PurchaseOrdersPage", phone.Run("back"));
    }
}
