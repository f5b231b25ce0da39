namespace WelbeLix.Mobile.Pages;

// The pages that MigrationModulePage names as a legacy module's target.
public class ReportsPage : ContentPage { }

public class UserPermissionsPage : ContentPage { }

public class DownloadTemplatesPage : ContentPage { }
