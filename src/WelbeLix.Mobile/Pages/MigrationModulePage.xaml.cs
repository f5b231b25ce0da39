/*
 * Displays a module's title, legacy and target text received as Shell query parameters. Each
 * setter URL-unescapes its value and writes it straight into the matching label. Back pops one
 * navigation level.
 */
namespace WelbeLix.Mobile.Pages;
[QueryProperty(nameof(ModuleTitle), "title")] [QueryProperty(nameof(Legacy), "legacy")] [QueryProperty(nameof(Target), "target")]
public partial class MigrationModulePage : ContentPage
{
    string moduleTitle = "Module"; string legacy = ""; string target="";
    public MigrationModulePage() { InitializeComponent(); }
    /// <summary>
    /// A null value falls back to "Module". Escaped text is decoded, so "Stock%20Count" displays as
    /// "Stock Count".
    /// </summary>
    public string ModuleTitle { get => moduleTitle; set { moduleTitle = Uri.UnescapeDataString(value ?? "Module"); TitleLabel.Text = moduleTitle; } }
    public string Legacy { get => legacy; set { legacy = Uri.UnescapeDataString(value ?? ""); LegacyLabel.Text = legacy; } }
    public string Target { get => target; set { target = Uri.UnescapeDataString(value ?? ""); TargetLabel.Text = target; } }
    async void Back(object s, EventArgs e) => await Shell.Current.GoToAsync("..");
}
