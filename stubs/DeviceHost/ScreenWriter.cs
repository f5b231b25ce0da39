// Stand-in for the device's display: writes what a page shows as lines of text.
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls.Internals;

namespace WelbeLix.DeviceHost;

public sealed class ScreenWriter(Page page, IReadOnlyList<AlertArguments> alerts)
{
    /// <summary>
    /// Drawables are always drawn 320 units wide, whatever the view's own width.
    /// </summary>
    private const float ScreenWidth = 320;
    private readonly StringBuilder text = new();

    public string Write()
    {
        text.AppendLine($"== {page.GetType().Name}: {page.Title}");
        foreach (var child in Children(page)) Write(child);
        foreach (var alert in alerts)
            text.AppendLine($"!! ALERT {alert.Title}: {alert.Message} " + string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(b => b is not null).Select(b => $"<{b}>")));
        return text.ToString();
    }

    private void Write(Element element)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                var value = label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text;
                if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(value.Replace("\n", " / "));
                return;
            case Entry entry:
                text.AppendLine($"[{NameOf(entry) ?? entry.Placeholder}: {(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "***" : entry.Text)}]");
                return;
            case Button button:
                text.AppendLine($"<{button.Text}>{(button.IsEnabled ? "" : " (disabled)")}");
                return;
            case Picker picker:
                text.AppendLine($"[{NameOf(picker) ?? picker.Title}: " + string.Join(" | ", picker.Items.Select((x, i) => $"{i + 1}. {x}{(i == picker.SelectedIndex ? " *" : "")}")) + "]");
                return;
            case DatePicker date:
                text.AppendLine($"[{NameOf(date)}: {date.Date:yyyy-MM-dd}]");
                return;
            case ActivityIndicator busy:
                if (busy.IsRunning) text.AppendLine("(busy...)");
                return;
            case CollectionView list:
                var views = ItemViews(list);
                for (var i = 0; i < views.Count; i++)
                {
                    var lines = new ScreenWriter(page, []).Lines(views[i]);
                    text.AppendLine($"{i + 1}. " + string.Join(" | ", lines));
                }
                return;
            case WebView web:
                if (web.Source is HtmlWebViewSource html) text.Append(PlainText(html.Html));
                return;
            case GraphicsView graphics:
                text.AppendLine(Bars(graphics));
                return;
        }
        foreach (var child in Children(element)) Write(child);
    }

    private List<string> Lines(View view)
    {
        Write(view);
        return text.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static IEnumerable<Element> Children(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();

    /// <summary>Every visible element below root, in screen order, item views of lists left out.</summary>
    public static IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        if (root is CollectionView or Label) yield break;
        foreach (var child in Children(root))
            foreach (var e in Visible(child))
                yield return e;
    }

    public static IList<object> Items(CollectionView list) => list.ItemsSource?.Cast<object>().ToList() ?? [];

    /// <summary>Each item of a list made through its own template, with the item as its BindingContext.</summary>
    public static List<View> ItemViews(CollectionView list) => Items(list).Select(item =>
    {
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var view = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
        view.BindingContext = item;
        view.Parent = list;
        return view;
    }).ToList();

    /// <summary>The element's x:Name: the field of its page that holds it.</summary>
    public static string? NameOf(Element element)
    {
        var owner = element.Parent;
        while (owner is not null and not Page) owner = owner.Parent;
        return owner?.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(f => ReferenceEquals(f.GetValue(owner), element))?.Name;
    }

    private static string PlainText(string html)
    {
        var body = Regex.Replace(html, "<(style|head)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        body = Regex.Replace(body, "</t[dh]>", " | ", RegexOptions.IgnoreCase);
        body = Regex.Replace(body, "<(br|/tr|/h[1-6]|/p|/div)[^>]*>", "\n", RegexOptions.IgnoreCase);
        body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]+>", ""));
        return string.Concat(body.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => l + Environment.NewLine));
    }

    /// <summary>The drawable drawn onto a canvas that records its filled rectangles, as one line.</summary>
    private static string Bars(GraphicsView view)
    {
        if (view.Drawable is null) return "";
        var canvas = DispatchProxy.Create<ICanvas, RecordingCanvas>();
        view.Drawable.Draw(canvas, new RectF(0, 0, ScreenWidth, (float)Math.Max(view.HeightRequest, 1)));
        var bars = ((RecordingCanvas)(object)canvas).Bars;
        if (bars.Count == 0) return "";
        var edges = bars.SelectMany(b => new[] { b.X, b.X + b.Width }).Distinct().OrderBy(x => x).ToList();
        var module = edges.Zip(edges.Skip(1), (a, b) => b - a).Where(w => w > 0.01f).Min();
        var line = new StringBuilder();
        for (var x = edges[0] + module / 2; x < edges[^1]; x += module) line.Append(bars.Any(b => x >= b.X && x < b.X + b.Width) ? '█' : ' ');
        return line.ToString();
    }

    public class RecordingCanvas : DispatchProxy
    {
        public List<(float X, float Width)> Bars { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name == nameof(ICanvas.FillRectangle) && args is [float x, float _, float width, float _]) Bars.Add((x, width));
            // Every canvas call except FillRectangle is dropped and gives its type's default, so
            // sizes a real ICanvas would measure, such as string sizes, come back as zero.
            return method?.ReturnType is { IsValueType: true } type && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
