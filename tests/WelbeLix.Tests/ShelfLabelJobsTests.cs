/*
 * Tests the shelf label page on the Phone device: batch numbers, barcode lookup, the editor's
 * checks and limits, editing and deleting labels, loading batches and printing. LabelPhone opens
 * the page after sign-in, and Batch pulls the batch number out of a screen's BatchEntry field.
 * Save looks up a barcode, sets copies and adds the label to the current batch. Print output is
 * checked through HTML files written to the temp folder, which Labels deletes after counting.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WelbeLix.DeviceHost;

namespace WelbeLix.Tests;

/// <summary>
/// The shelf label jobs, run on the stand-in device.
/// </summary>
public class ShelfLabelJobsTests
{
    private static Phone LabelPhone()
    {
        var phone = StandIn.SignedInPhone();
        phone.Run("tap SHELF LABEL");
        return phone;
    }

    /// <summary>
    /// Returns an empty string when the screen has no BatchEntry, since the group of a failed match
    /// is empty.
    /// </summary>
    private static string Batch(string screen) => Regex.Match(screen, @"\[BatchEntry: (.*)\]").Groups[1].Value;

    /// <summary>
    /// Returns the screen after ADD TO BATCH, so callers can read the batch list and batch number
    /// from it.
    /// </summary>
    private static string Save(Phone phone, string barcode, int copies)
    {
        phone.Run("type BarcodeEntry " + barcode);
        phone.Run("enter BarcodeEntry");
        phone.Run("type CopiesEntry " + copies);
        return phone.Run("tap ADD TO BATCH");
    }

    [Fact]
    public async Task NewGivesABatchNumberAndLoadNeedsOne()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();

        // New is expected to fill BatchEntry with SL-, eight digits, a dash and six digits.
        Assert.Matches(@"^SL-\d{8}-\d{6}$", Batch(phone.Run("tap New")));
        // The command gives no value, leaving BatchEntry empty, so Load has no batch number to
        // use.
        phone.Run("type BatchEntry");
        Assert.Contains("Enter a batch number.", phone.Run("tap Load"));
    }

    [Fact]
    public async Task FindFillsTheEditorAndPreviewFromEachInput()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();

        phone.Run("type BarcodeEntry 6221000000017");
        var typed = phone.Run("show");
        // Typing the barcode alone, with no enter or Find, is expected to fill the editor.
        Assert.Contains("[ItemEntry: A1001]", typed);
        Assert.Contains("[DescEnEntry: Rice 1kg]", typed);
        Assert.Contains("[PriceEntry: 42.50]", typed);
        // Code 128 of 6221000000017 (start B, data, check symbol 35, stop), as a decoder reads it.
        Assert.Equal("██ █  █    ██  ███ █  ██  ███  █ ██  ███  █ █  ███  ██ █  ███ ██  █  ███ ██  █  ███ ██  █  ███ ██  █  ███ ██  █  ███ ██  █  ███ ██  █  ███  ██ ███ ██ ███ █   █   ██ ██   ███ █ ██", typed.Split('\n').Single(l => l.Contains('█')).TrimEnd());

        phone.Run("tap CLEAR BATCH");
        phone.Run("type BarcodeEntry 6221000000024");
        // Enter and Find Now are the two other ways to look up a barcode, and each must fill the
        // editor just as typing does.
        Assert.Contains("[ItemEntry: A1002]", phone.Run("enter BarcodeEntry"));
        phone.Run("type BarcodeEntry 6221000000031");
        Assert.Contains("[DescEnEntry: Olive Oil 750ml]", phone.Run("tap Find Now"));

        phone.Run("type BarcodeEntry 6221000000999");
        var unknown = phone.Run("tap Find Now");
        // An unknown barcode gives a message and empties the item field instead of keeping the
        // previous item.
        Assert.Contains("Barcode 6221000000999 was not found.", unknown);
        Assert.Contains("[ItemEntry: ]", unknown);
    }

    [Fact]
    public async Task SaveChecksTheEditorAndClampsCopies()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();

        // With no item found, saving is refused before the batch number is checked.
        Assert.Contains("Find an item before saving.", phone.Run("tap ADD TO BATCH"));
        phone.Run("type BarcodeEntry 6221000000017");
        phone.Run("type BatchEntry");
        // The item is now found but BatchEntry was emptied, so the batch check fails next. The New
        // below supplies a number.
        Assert.Contains("Batch number is required.", phone.Run("tap ADD TO BATCH"));
        phone.Run("tap New");

        // Copies are clamped: 150 becomes 99 and 0 becomes 1, so the two labels total 99 + 1 = 100
        // copies.
        Assert.Contains("1 items • 99 copies", Save(phone, "6221000000017", 150));
        var saved = Save(phone, "6221000000024", 0);
        Assert.Contains("2 items • 100 copies", saved);
        Assert.Contains("2. A1002  31.00 EGP", saved);
    }

    [Fact]
    public async Task SaveReadsACommaDecimalPriceOnACommaLocale()
    {
        await using var standIn = await StandIn.StartAsync();
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            using var phone = LabelPhone();
            phone.Run("type BarcodeEntry 6221000000017");
            var typed = phone.Run("type PriceEntry 12,50");
            // Under de-DE the preview shows the typed price with a comma, and the saved label
            // keeps that price.
            Assert.Contains("\n12,50 EGP", typed.ReplaceLineEndings("\n"));
            Assert.Contains("1. A1001  12,50 EGP", phone.Run("tap ADD TO BATCH"));
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
    }

    [Fact]
    public async Task EditKeepsTheLabelsValuesAndUpdatesThem()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();
        Save(phone, "6221000000024", 3);

        // Editing the first label swaps ADD TO BATCH for UPDATE LABEL and loads that label's
        // values, copies included.
        var editing = phone.Run("tap 1 Edit");
        Assert.Contains("<UPDATE LABEL>", editing);
        phone.Run("type PriceEntry 29.99");
        var edited = phone.Run("show");
        Assert.Contains("[CopiesEntry: 3]", edited);
        Assert.Contains("[PriceEntry: 29.99]", edited);
        var updated = phone.Run("tap UPDATE LABEL");
        Assert.Contains("Shelf label updated.", updated);
        Assert.Contains("1. A1002  29.99 EGP", updated);
        // The update replaces the label instead of adding one, so the batch still has one item
        // with 3 copies.
        Assert.Contains("1 items • 3 copies", updated);

        phone.Run("tap 1 Edit");
        // Cancelling an edit brings back the add button and empties the editor.
        var cancelled = phone.Run("tap CANCEL EDIT");
        Assert.Contains("<ADD TO BATCH>", cancelled);
        Assert.Contains("[ItemEntry: ]", cancelled);
    }

    [Fact]
    public async Task LoadAndPickShowSavedBatches()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();
        var first = Batch(Save(phone, "6221000000017", 2));
        // New is pressed more than a second after the first batch was made. The test then relies
        // on the two numbers differing so that Load and Pick can be told apart.
        Thread.Sleep(1100);
        var second = Batch(phone.Run("tap New"));
        Assert.NotEqual(first, second);
        Save(phone, "6221000000031", 1);

        phone.Run("type BatchEntry " + first);
        var loaded = phone.Run("tap Load");
        Assert.Contains("Loaded 1 labels.", loaded);
        Assert.Contains("1. A1001", loaded);
        // Pick is expected to bring back the second batch with its single label, not the one just
        // loaded.
        var picked = phone.Run("tap Pick");
        Assert.Equal(second, Batch(picked));
        Assert.Contains("1. A1003", picked);
    }

    [Fact]
    public async Task DeleteAndClearAskFirst()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();
        Save(phone, "6221000000017", 1);
        Save(phone, "6221000000024", 1);

        phone.Run("tap 2 Del");
        // Cancel on the delete question keeps both labels.
        Assert.Contains("2 items • 2 copies", phone.Run("answer Cancel"));
        Assert.Contains("Delete A1002 from batch?", phone.Run("tap 2 Del"));
        Assert.Contains("1 items • 1 copies", phone.Run("answer Delete"));

        phone.Run("tap CLEAR BATCH");
        // Clear also asks first: Cancel keeps the remaining label and Clear empties the batch.
        Assert.Contains("1 items • 1 copies", phone.Run("answer Cancel"));
        phone.Run("tap CLEAR BATCH");
        var cleared = phone.Run("answer Clear");
        Assert.Contains("Batch cleared.", cleared);
        Assert.Contains("0 items • 0 copies", cleared);
    }

    [Fact]
    public async Task PrintMakesOneLabelPerCopy()
    {
        await using var standIn = await StandIn.StartAsync();
        using var phone = LabelPhone();
        int Labels(string job)
        {
            var file = Path.Combine(Path.GetTempPath(), job + ".html");
            // Each copy is one label div, so the count equals the copies printed. The file is
            // deleted so a later print of the same job starts fresh.
            var count = Regex.Matches(File.ReadAllText(file), "<div class='label'>").Count;
            File.Delete(file);
            return count;
        }

        // Printing is refused while the batch holds no saved labels.
        Assert.Contains("Load a batch before printing.", phone.Run("tap PRINT BATCH TO ANDROID PRINTER"));
        var batch = Batch(Save(phone, "6221000000017", 2));
        Save(phone, "6221000000024", 3);
        phone.Run("tap 2 Print");
        // Printing the second row makes its 3 copies.
        Assert.Equal(3, Labels("Shelf Label A1002"));
        phone.Run("tap PRINT BATCH TO ANDROID PRINTER");
        // The whole batch prints 2 + 3 = 5 labels.
        Assert.Equal(5, Labels("Shelf Label Batch " + batch));

        phone.Run("type BarcodeEntry 6221000000031");
        phone.Run("type CopiesEntry 4");
        // PRINT LABEL prints the editor's item with the copies typed there, 4.
        phone.Run("tap PRINT LABEL");
        Assert.Equal(4, Labels("Shelf Label A1003"));
    }
}
