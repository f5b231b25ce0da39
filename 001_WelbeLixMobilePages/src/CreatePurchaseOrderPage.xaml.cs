namespace WelbeLix.Mobile.Pages;

public partial class CreatePurchaseOrderPage : ContentPage
{
    public CreatePurchaseOrderPage() => InitializeComponent();
}
