using System.Globalization;
using System.Net;
using System.Text;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Services;

/// <summary>
/// Prints shelf labels as one HTML document, one label per copy of each item: Arabic description
/// on top, item id and English description left, price right, Code 128 bars at the bottom.
/// On Android the document goes to the print manager; elsewhere it is written to a file named
/// after the job in the temp folder.
/// </summary>
public sealed class ShelfLabelPrinter : IShelfLabelPrinter
{
    public async Task PrintAsync(IReadOnlyList<ShelfLabelItemDto> labels, string name)
    {
        var html = Document(labels);
#if ANDROID
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? throw new InvalidOperationException("There is no activity to print from.");
        var loaded = new TaskCompletionSource();
        var web = new Android.Webkit.WebView(activity);
        web.SetWebViewClient(new PrintWhenLoaded(name, loaded));
        web.LoadDataWithBaseURL(null, html, "text/html", "utf-8", null);
        await loaded.Task;
#else
        var file = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".html";
        await File.WriteAllTextAsync(Path.Combine(Path.GetTempPath(), file), html);
#endif
    }

    public static string Document(IReadOnlyList<ShelfLabelItemDto> labels)
    {
        var sb = new StringBuilder("<html><head><meta charset='utf-8'><style>" +
            "body{font-family:Arial;margin:0}.label{width:58mm;padding:2mm;page-break-after:always}" +
            ".ar{direction:rtl;text-align:right;font-size:14px}.row{display:flex;justify-content:space-between;font-size:12px}" +
            ".price{font-weight:bold;font-size:16px}.bars{display:flex;height:12mm;margin-top:1mm}.bars i{display:block;height:100%}" +
            ".code{text-align:center;font-size:11px}</style></head><body>");
        foreach (var label in labels)
            for (var copy = 0; copy < label.Copies; copy++)
            {
                sb.Append($"<div class='label'><div class='ar'>{H(label.DescriptionArabic)}</div>");
                sb.Append($"<div class='row'><span>{H(label.ItemId)}</span></div>");
                sb.Append($"<div class='row'><span>{H(label.DescriptionEnglish)}</span><span class='price'>{label.Price.ToString("N2", CultureInfo.InvariantCulture)} {H(label.CurrencyCode)}</span></div>");
                sb.Append("<div class='bars'>");
                var widths = BarcodeDrawable.Code128Widths(label.Barcode);
                for (var i = 0; i < widths.Count; i++)
                    sb.Append($"<i style='width:{widths[i] * 0.33m}mm;background:{(i % 2 == 0 ? "#000" : "#fff")}'></i>");
                sb.Append($"</div><div class='code'>{H(label.Barcode)}</div></div>");
            }
        return sb.Append("</body></html>").ToString();
    }

    private static string H(string value) => WebUtility.HtmlEncode(value ?? string.Empty);

#if ANDROID
    /// <summary>
    /// Hands the loaded document's print adapter to the print manager under the job's name.
    /// </summary>
    private sealed class PrintWhenLoaded(string name, TaskCompletionSource loaded) : Android.Webkit.WebViewClient
    {
        public override void OnPageFinished(Android.Webkit.WebView? view, string? url)
        {
            base.OnPageFinished(view, url);
            var manager = (Android.Print.PrintManager?)Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?.GetSystemService("print");
            manager?.Print(name, view!.CreatePrintDocumentAdapter(name), new Android.Print.PrintAttributes.Builder().Build());
            loaded.TrySetResult();
        }
    }
#endif
}
