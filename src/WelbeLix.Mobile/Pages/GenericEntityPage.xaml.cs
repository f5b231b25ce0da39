/*
 * Shows up to 100 rows of one entity for the session's company, taking the entity name and page
 * title from navigation query values. Rows load on first appearance, Refresh reloads them, and
 * Back returns to the previous page.
 */
using WelbeLix.Mobile.Services;

namespace WelbeLix.Mobile.Pages;
[QueryProperty(nameof(Entity), "entity")][QueryProperty(nameof(PageTitle), "title")]
public partial class GenericEntityPage : ContentPage
{
 readonly ApiClient _api;
 readonly AppSession _session;
 bool _loaded;
 string _pageTitle = "D365 Data";
 string _entity = "";
 /// <summary>
 /// Query values arrive URL-escaped; a label is updated only once it exists.
 /// </summary>
 public string PageTitle {get=>_pageTitle;set{_pageTitle=Uri.UnescapeDataString(value??"D365 Data");if(TitleLabel!=null)TitleLabel.Text=_pageTitle;}}
 public string Entity {get=>_entity;set{_entity=Uri.UnescapeDataString(value??"");if(EntityLabel!=null)EntityLabel.Text=_entity;}}
 public GenericEntityPage(ApiClient api,AppSession session){InitializeComponent();_api=api;_session=session;}
 /// <summary>
 /// The _loaded flag stops a reload each time the page reappears.
 /// </summary>
 protected override async void OnAppearing(){base.OnAppearing();if(!_loaded){_loaded=true;await LoadAsync();}}
 /// <summary>
 /// A blank entity skips loading; on failure the error text replaces the list.
 /// </summary>
 async Task LoadAsync(){if(string.IsNullOrWhiteSpace(Entity))return;Busy.IsRunning=true;StatusLabel.Text="Loading from Dynamics 365...";try{var company=_session.Company??string.Empty;var rows=await _api.EntityRowsAsync(Entity,company,100);RowsView.ItemsSource=rows;StatusLabel.Text=$"{rows.Count} record(s) • Company {company}";}catch(Exception ex){StatusLabel.Text=ex.Message;RowsView.ItemsSource=null;}finally{Busy.IsRunning=false;}}
 async void Back(object?s,EventArgs e)=>await Shell.Current.GoToAsync("..");
 async void Refresh(object?s,EventArgs e)=>await LoadAsync();
}
