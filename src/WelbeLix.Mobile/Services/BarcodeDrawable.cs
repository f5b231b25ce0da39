namespace WelbeLix.Mobile.Services;

/// <summary>
/// Draws Value as Code 128 (code set B) bars across the whole rect: start code, data, modulo-103
/// check symbol and stop. An empty value draws nothing.
/// </summary>
public sealed class BarcodeDrawable : IDrawable
{
    // Bar and space widths of symbols 0..106, in modules; 104 is Start B and 106 is Stop.
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    ];

    public string Value { get; set; } = "";

    /// <summary>
    /// The widths of the bars and spaces, in modules, starting with a bar. Characters outside code
    /// set B (printable ASCII) are left out; nothing is left gives no bars.
    /// </summary>
    public static IReadOnlyList<int> Code128Widths(string value)
    {
        var data = (value ?? "").Where(c => c >= ' ' && c <= '~').Select(c => c - ' ').ToList();
        if (data.Count == 0) return [];
        var check = 104;
        for (var i = 0; i < data.Count; i++) check += data[i] * (i + 1);
        var symbols = new List<int> { 104 };
        symbols.AddRange(data);
        symbols.Add(check % 103);
        symbols.Add(106);
        return symbols.SelectMany(s => Patterns[s].Select(w => w - '0')).ToList();
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        var widths = Code128Widths(Value);
        if (widths.Count == 0) return;
        var module = dirtyRect.Width / widths.Sum();
        var x = dirtyRect.Left;
        canvas.FillColor = Colors.Black;
        for (var i = 0; i < widths.Count; i++)
        {
            if (i % 2 == 0) canvas.FillRectangle(x, dirtyRect.Top, widths[i] * module, dirtyRect.Height);
            x += widths[i] * module;
        }
    }
}
