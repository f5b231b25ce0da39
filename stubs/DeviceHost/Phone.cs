// Stand-in for the device: starts the real app and does for it what the phone and MAUI's platform
// layer would do (handlers, the UI thread, alerts, the app's folders and share sheet, touches and
// typing), showing each screen as text.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using WelbeLix.Mobile.Pages;

namespace WelbeLix.DeviceHost;

/// <summary>
/// Starts the app on the loop thread and gives each element a handler with no native view. It turns
/// typed commands into taps, typing and alert answers, then waits for the loop to settle and shows
/// the screen as text.
/// </summary>
public sealed class Phone : IDisposable
{
    private static readonly TimeSpan SettleLimit = TimeSpan.FromSeconds(30);
    private readonly Loop loop = new();
    private readonly List<AlertArguments> alerts = [];
    private readonly PhoneFolders folders = new();
    private readonly ConcurrentQueue<string> shared = new();
    private Shell shell = null!;
    private Context context = null!;

    public Phone()
    {
        DispatcherProvider.SetCurrent(new LoopDispatcher(loop));
        // MAUI Essentials takes the platform's folders and share sheet only through internal setters.
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [folders]);
        typeof(Share).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new ShareSheet(shared.Enqueue)]);
        loop.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            context = new Context(mauiApp.Services, ShowAlert);
            var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            app.Handler = new Handler(context);
            var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
            window.Handler = new Handler(context);
            shell = (Shell)window.Page!;
            shell.Handler = new Handler(context);
            shell.Navigated += (_, _) => Show(shell.CurrentPage);
            ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            Show(shell.CurrentPage);
            return 0;
        });
        loop.Settle(() => alerts.Count, SettleLimit);
    }

    public Page CurrentPage => loop.Invoke(() => shell.CurrentPage);

    /// <summary>Runs one typed command and returns the screen that follows.</summary>
    public string Run(string command)
    {
        string? error;
        try { error = loop.Invoke(() => Execute(command.Trim())); }
        catch (Exception e) { error = "CRASH " + e; }
        loop.Settle(() => alerts.Count, SettleLimit);
        if (command.TrimStart().StartsWith("type ", StringComparison.OrdinalIgnoreCase))
        {
            // Lets the app's short input debounce pass.
            Thread.Sleep(300);
            loop.Settle(() => alerts.Count, SettleLimit);
        }
        var screen = Screen();
        return error is null ? screen : error + Environment.NewLine + screen;
    }

    public string Screen() => loop.Invoke(() =>
    {
        var text = new ScreenWriter(shell.CurrentPage, alerts).Write();
        while (shared.TryDequeue(out var share)) text += share + Environment.NewLine;
        while (loop.Crashes.TryDequeue(out var crash)) text += "CRASH " + crash + Environment.NewLine;
        return text;
    });

    private void Show(Page page)
    {
        if (page.Handler is null) page.Handler = new Handler(context);
    }

    private Task<bool> ShowAlert(Page page, AlertArguments arguments)
    {
        // The alert is only added to a list and stays pending until an answer command completes
        // it; no native dialog appears, as one would on a phone.
        alerts.Add(arguments);
        return arguments.Result.Task;
    }

    private string? Execute(string command)
    {
        var verb = command.Split(' ', 2)[0].ToLowerInvariant();
        var rest = command.Length > verb.Length ? command[(verb.Length + 1)..].Trim() : "";
        var page = shell.CurrentPage;
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var item = words.Length > 1 && int.TryParse(words[0], out var n) ? n : (int?)null;
        switch (verb)
        {
            case "show" or "":
                return null;
            case "tap" when item is not null:
                return InItem(page, item.Value, view => Tap(view, string.Join(' ', words[1..])));
            case "tap":
                return Tap(page, rest);
            case "type" when item is not null:
                return InItem(page, item.Value, view => Type(view, words[1..]));
            case "type":
                return Type(page, words);
            case "enter":
                return Find<Entry>(page, rest, out var entry) ?? Do(() => entry!.SendCompleted());
            case "select":
                return Select(page, words);
            case "pick":
                return Find<Picker>(page, string.Join(' ', words[..^1]), out var picker)
                       ?? (int.TryParse(words[^1], out var index) && index >= 1 && index <= picker!.Items.Count
                           ? Do(() => picker.SelectedIndex = index - 1) : $"pick: no item {words[^1]}");
            case "date":
                return Find<DatePicker>(page, string.Join(' ', words[..^1]), out var datePicker)
                       ?? (DateTime.TryParseExact(words[^1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                           ? Do(() => datePicker!.Date = date) : $"date: {words[^1]} is not yyyy-MM-dd");
            case "answer":
                var alert = alerts.LastOrDefault();
                if (alert is null) return "answer: no alert is showing";
                var accept = string.Equals(alert.Accept, rest, StringComparison.OrdinalIgnoreCase);
                if (!accept && !string.Equals(alert.Cancel, rest, StringComparison.OrdinalIgnoreCase)) return $"answer: the alert has no button {rest}";
                alerts.Remove(alert);
                alert.SetResult(accept);
                return null;
            case "back":
                _ = shell.GoToAsync("..");
                return null;
            default:
                return $"unknown command: {verb}";
        }
    }

    private static string? Do(Action action)
    {
        action();
        return null;
    }

    private static string? Tap(Element root, string text)
    {
        var button = ScreenWriter.Visible(root).OfType<Button>().FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
        if (button is null) return $"tap: no button {text}";
        if (!button.IsEnabled) return $"tap: {text} is disabled";
        ((IButton)button).Clicked();
        return null;
    }

    private static string? Type(Element root, string[] words)
    {
        // The target is the longest run of leading words that names an entry; the rest is the text.
        for (var k = words.Length; k >= 1; k--)
            if (Find<Entry>(root, string.Join(' ', words[..k]), out var entry) is null)
            {
                entry!.Text = string.Join(' ', words[k..]);
                return null;
            }
        return $"type: no entry {string.Join(' ', words)}";
    }

    private static string? InItem(Element root, int item, Func<View, string?> action)
    {
        var list = ScreenWriter.Visible(root).OfType<CollectionView>().FirstOrDefault(c => ScreenWriter.Items(c).Count > 0);
        var views = list is null ? [] : ScreenWriter.ItemViews(list);
        return item >= 1 && item <= views.Count ? action(views[item - 1]) : $"no item {item}";
    }

    private static string? Select(Element root, string[] words)
    {
        var lists = ScreenWriter.Visible(root).OfType<CollectionView>().ToList();
        var list = words.Length > 1 ? lists.FirstOrDefault(l => ScreenWriter.NameOf(l) == words[0]) : lists.FirstOrDefault(l => ScreenWriter.Items(l).Count > 0);
        if (list is null) return "select: no list";
        var items = ScreenWriter.Items(list);
        if (!int.TryParse(words[^1], out var n) || n < 1 || n > items.Count) return $"select: no item {words[^1]}";
        list.SelectedItem = items[n - 1];
        return null;
    }

    private static string? Find<T>(Element root, string target, out T? found) where T : View
    {
        found = ScreenWriter.Visible(root).OfType<T>().FirstOrDefault(v =>
            string.Equals(ScreenWriter.NameOf(v), target, StringComparison.OrdinalIgnoreCase)
            || v is IPlaceholder p && string.Equals(p.Placeholder, target, StringComparison.OrdinalIgnoreCase));
        return found is null ? $"no {typeof(T).Name.ToLowerInvariant()} {target}" : null;
    }

    public void Dispose()
    {
        loop.Dispose();
        folders.Dispose();
    }

    /// <summary>The platform side of an element: no native view, only the app's services.</summary>
    private sealed class Handler(IMauiContext context) : IViewHandler
    {
        public IMauiContext? MauiContext => context;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        /// <summary>
        /// The context passed in is ignored and the one given at construction is kept, whereas
        /// MAUI's ElementHandler stores the context it is given.
        /// </summary>
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// Property changes reach no native view in this stub, whereas MAUI's handlers map each one
        /// onto the platform control.
        /// </summary>
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
        /// <summary>
        /// Every element measures as zero size here, whereas MAUI's handlers measure the native
        /// view.
        /// </summary>
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }

    /// <summary>The app's services, plus the alert presenter that MAUI asks the platform for.</summary>
    private sealed class Context(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert) : IMauiContext, IServiceProvider, IKeyedServiceProvider
    {
        private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        public IServiceProvider Services => this;
        public IMauiHandlersFactory Handlers => services.GetRequiredService<IMauiHandlersFactory>();
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            Equals(serviceKey, AlertKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? alert
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}.");
    }
}
