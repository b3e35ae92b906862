/*
 * Lets the user search registered suppliers from an ISupplierCartSource, pick one, view its carts
 * and cart rows, and delete a row after an inline confirmation. Typing filters a suggestion popup.
 * Picking a supplier re-resolves it by Account against the source's current choices, then loads
 * carts and rows. Every async call goes through RunAsync, which sets busy, disables the controls,
 * turns exceptions into CartStatus text and re-enables controls from the selected choice's Ready
 * and Supported flags. The flags busy, pendingDelete and closed make handlers return early while
 * work or a confirmation is pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static TedarikciPlus.RequestPortal;

namespace TedarikciPlus;

/// <summary>Shows a registered supplier's cart and removes items from it after confirmation.</summary>
internal sealed partial class RequestCartWindow : Window
{
 /// <summary>
 /// windowLifetime is linked to the owner token, so cancelling either one cancels source calls.
 /// ownerToken is kept on its own so Closing can tell when the owner is already shutting down.
 /// </summary>
 readonly ISupplierCartSource source;readonly CancellationToken ownerToken;readonly CancellationTokenSource windowLifetime;
 /// <summary>
 /// pendingCart stores the cart Id when a delete is asked, so a later cart switch can void the
 /// confirmation. settingQuery mutes SupplierQueryChanged while code writes the query text.
 /// deleteTrigger is the row button that is refocused and re-enabled afterwards.
 /// </summary>
 CartSupplierChoice? selected;CartItem? pendingDelete;int pendingCart;bool busy,mutating,settingQuery,closed;FrameworkElement? deleteTrigger;

 /// <summary>
 /// A dependency property so markup can bind to it; only this class changes it, through the private
 /// setter.
 /// </summary>
 public static readonly DependencyProperty CanRemoveRowsProperty=DependencyProperty.Register(nameof(CanRemoveRows),typeof(bool),typeof(RequestCartWindow),new PropertyMetadata(false));
 public bool CanRemoveRows { get => (bool)GetValue(CanRemoveRowsProperty); private set => SetValue(CanRemoveRowsProperty,value); }

 internal RequestCartWindow(Window owner,ISupplierCartSource source,CancellationToken token)
 {
  // The owner's resources are assigned before InitializeComponent, so resource references in the
  // markup can resolve against them.
  this.source=source;ownerToken=token;windowLifetime=CancellationTokenSource.CreateLinkedTokenSource(token);Resources=owner.Resources;Owner=owner;Icon=owner.Icon;
  InitializeComponent();
  Loaded+=(_,_)=>SupplierQuery.Focus();
  // When the window is reactivated and the source now reports the selected supplier as Ready while
  // the stored snapshot is not, the supplier is reselected and its cart loads without a manual
  // refresh.
  Activated+=async(_,_)=>
  {
   if(busy||pendingDelete!=null||selected==null) return;
   var active=source.Choices().FirstOrDefault(c=>c.Account==selected.Account);
   if(active is{Ready:true} && !selected.Ready) await SelectSupplierAsync(active);
  };
  Closing+=(_,args)=>
  {
   // Closing is blocked only while a removal runs, unless the owner token is already cancelled. A
   // load in progress is simply cancelled.
   if(busy&&mutating&&!ownerToken.IsCancellationRequested) {args.Cancel=true;return;}
   SupplierPopup.IsOpen=false;
   windowLifetime.Cancel();
  };
  // Disposal waits while work is running; RunAsync's finally disposes the source once it sees
  // closed.
  Closed+=(_,_)=>{closed=true;windowLifetime.Cancel();if(!busy) windowLifetime.Dispose();};
 }

 void RefreshSuggestions()
 {if(SupplierSuggestions==null) return;
  var query=SupplierQuery.Text.Trim();
  // An empty query matches every choice, because Contains with "" is true, so focusing an empty
  // box lists all suppliers.
  var matches=source.Choices()
    .Where(c=>c.Label.Contains(query,StringComparison.CurrentCultureIgnoreCase)||
       c.Detail.Contains(query,StringComparison.CurrentCultureIgnoreCase)).ToArray();
  SupplierSuggestions.ItemsSource=matches;SupplierSuggestions.SelectedIndex=matches.Length==0?-1:0;
  NoSupplierMatches.Visibility=matches.Length==0?Visibility.Visible:Visibility.Collapsed;
  // The popup only opens while the box has focus and no work or confirmation is pending.
  if(IsVisible&&!busy&&pendingDelete==null&&SupplierQuery.IsKeyboardFocusWithin)SupplierPopup.IsOpen=true;
 }

 void SupplierQueryChanged(object sender,System.Windows.Controls.TextChangedEventArgs e)
 {if(settingQuery||SupplierSuggestions==null)return;
  // Editing the text away from the selected label drops the selection. A case-only change keeps
  // it, because the comparison ignores case.
  if(selected!=null&&!SupplierQuery.Text.Equals(selected.Label,StringComparison.CurrentCultureIgnoreCase))ClearSelection();
  RefreshSuggestions();
 }

 void SupplierQueryFocused(object sender,KeyboardFocusChangedEventArgs e) => RefreshSuggestions();

 void ClearSupplier(object sender,RoutedEventArgs e)
 {if(busy)return;ClearSelection();SupplierQuery.Clear();SupplierQuery.Focus();RefreshSuggestions();}

 void ClearSelection()
 {
  selected=null;pendingDelete=null;DeleteConfirmation.Visibility=Visibility.Collapsed;CartChoices.ItemsSource=null;
  RefreshCartButton.IsEnabled=CanRemoveRows=CartChoices.IsEnabled=false;OpenCartPortalButton.Visibility=Visibility.Collapsed;
  SupplierState.Text="Kayıtlı toptancılar arasından seçim yapın.";
  CartTitle.Text="Sepet ürünleri";
  ClearRows();
  CartStatus.Text="Henüz toptancı seçilmedi.";CartEmptyMessage.Text="Sepeti görmek için bir toptancı seçin.";
 }

 async void SupplierQueryKeyDown(object sender,KeyEventArgs e)
 {
  if(e.Key is Key.Down or Key.Up)
  {
   RefreshSuggestionsIfClosed();
   if(SupplierSuggestions.Items.Count>0)
   {
    var delta=e.Key==Key.Down?1:-1;
    // Clamp keeps the index in range: with no selection (-1), Down gives 0, and Down on the last
    // item stays on the last item.
    SupplierSuggestions.SelectedIndex=Math.Clamp(SupplierSuggestions.SelectedIndex+delta,0,SupplierSuggestions.Items.Count-1);
    SupplierSuggestions.ScrollIntoView(SupplierSuggestions.SelectedItem);
   }
   e.Handled=true;
  }
  else if(e.Key==Key.Enter&&SupplierPopup.IsOpen)
  {
   e.Handled=true;
   if(SupplierSuggestions.SelectedItem is CartSupplierChoice match) await SelectSupplierAsync(match);
  }
  else if(e.Key==Key.Escape){SupplierPopup.IsOpen=false;e.Handled=true;}
 }

 void RefreshSuggestionsIfClosed()
 {if(!SupplierPopup.IsOpen)RefreshSuggestions();}

 /// <summary>
 /// Maps the clicked visual back to its ListBoxItem, so clicks anywhere inside a row select that
 /// row's supplier.
 /// </summary>
 async void SupplierSuggestionClicked(object sender,MouseButtonEventArgs e)
 {if(e.OriginalSource is DependencyObject clicked&&ItemsControl.ContainerFromElement(SupplierSuggestions,clicked) is
   ListBoxItem {DataContext:CartSupplierChoice choice}){e.Handled=true;await SelectSupplierAsync(choice);}}

 async void SupplierSuggestionKeyDown(object sender,KeyEventArgs e)
 {
  if(e.Key==Key.Enter&&SupplierSuggestions.SelectedItem is CartSupplierChoice choice)
  {
   e.Handled=true;await SelectSupplierAsync(choice);
  }
  else if(e.Key==Key.Escape){e.Handled=true;SupplierPopup.IsOpen=false;SupplierQuery.Focus();}
 }

 internal async Task SelectSupplierAsync(CartSupplierChoice choice)
 {
  if(busy||closed||pendingDelete!=null)return;
  if(!source.CanWork){CartStatus.Text="Devam eden işlem bittiğinde sepeti açabilirsiniz.";return;}
  // The passed choice may be an old snapshot, so the current entry with the same Account replaces
  // it; if the account is gone, the selection is cleared.
  selected=source.Choices().FirstOrDefault(c=>c.Account==choice.Account);
  if(selected==null)
  {
   ClearSelection();
   CartStatus.Text="Toptancı hesabı değişti. Yeniden seçin.";
   return;
  }
  SupplierPopup.IsOpen=false;settingQuery=true;
  // settingQuery stops the write below from triggering ClearSelection in SupplierQueryChanged.
  try{SupplierQuery.Text=selected.Label;}finally{settingQuery=false;}
  ClearRows();CartChoices.ItemsSource=null;
  CartTitle.Text=selected.Label+" sepeti";
  SupplierState.Text=selected.State+" · "+selected.Label+" · "+selected.Detail;
  OpenCartPortalButton.Visibility=Visibility.Visible;
  // An unready or unsupported supplier still gets the portal button, but nothing is loaded and the
  // cart controls stay disabled.
  if(!selected.Ready||!selected.Supported)
  {
   CartChoices.IsEnabled=RefreshCartButton.IsEnabled=CanRemoveRows=false;
   CartStatus.Text=selected.Supported?"Toptancı portalında giriş yapın; sonra sepeti yenileyin.":"Bu toptancının sepet okuma eğitimi bulunmuyor. Sepeti portalda görüntüleyebilirsiniz.";
   CartEmptyMessage.Text=CartStatus.Text;return;
  }
  await RunAsync(LoadAsync);
 }

 async void RefreshCart(object sender,RoutedEventArgs e)
 {
  if(selected==null)return;
  var active=source.Choices().FirstOrDefault(c=>c.Account==selected.Account);
  if(active==null){ClearSelection();return;}
  selected=active;
  await RunAsync(LoadAsync);
 }

 void OpenSelectedPortal(object sender,RoutedEventArgs e)
 {if(!busy&&selected is{} choice&&source.CanWork)source.OpenPortal(choice);}

 /// <summary>
 /// Skipped while busy, which covers the ItemsSource and SelectedItem changes made inside
 /// LoadAsync, so rows load only once.
 /// </summary>
 async void CartSelectionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
 {if(!busy&&selected!=null)await RunAsync(LoadRowsAsync);}

 async Task LoadAsync()
 {
  // The previous cart Id is kept so a refresh stays on the same cart if it still exists. Otherwise
  // the first cart is used, or none if the list is empty.
  var choice=selected;int? previous=(CartChoices.SelectedItem as Cart)?.Id;
  ClearRows();
  // After the await the window may have closed, so nothing is touched if it has.
  var carts=await source.CartsAsync(choice!,windowLifetime.Token);if(closed)return;
  CartChoices.ItemsSource=carts;
  CartChoices.SelectedItem=carts.FirstOrDefault(c=>c.Id==previous)??carts.FirstOrDefault();
  await LoadRowsAsync();
 }

 async Task LoadRowsAsync()
 {
  ClearRows();
  if(selected==null||CartChoices.SelectedItem is not Cart cart)
  {
   CartStatus.Text="Toptancının sepeti bulunamadı.";CartEmptyMessage.Text=CartStatus.Text;return;
  }
  var rows=await source.RowsAsync(selected,cart.Id,windowLifetime.Token);if(closed)return;
  SetRows(rows);
  // All rows with IncludesVat false gives the excluding-VAT message and all true gives the
  // including one. Mixed or null values fall back to the generic text.
  CartStatus.Text=rows.Length==0?"Bu sepette ürün yok.":rows.All(r=>r.IncludesVat==false)?
   "Fiyatlar KDV hariçtir.":rows.All(r=>r.IncludesVat==true)?"Fiyatlar KDV dahildir.":"Sepet güncellendi.";
  CartEmptyMessage.Text="Bu sepette ürün yok.";
 }

 void ClearRows()=>SetRows([]);

 void SetRows(CartItem[] items)
 {
  CartRows.ItemsSource=items;CartCount.Text=$"{items.Length} ürün";CartQuantitySummary.Text=CartMetadata.QuantitySummary(items);
  CartTotal.Text=CartMetadata.Summary(items);CartEmptyState.Visibility=items.Length==0?Visibility.Visible:Visibility.Collapsed;
 }

 async Task RunAsync(Func<Task> work,bool mutation=false)
 {
  // Focus is recorded now so it can be returned to the search frame when the work finishes.
  busy=true;source.SetBusy(true);mutating=mutation;var focused=IsKeyboardFocusWithin;SupplierPopup.IsOpen=false;
  SupplierSearchFrame.IsEnabled=SupplierSuggestions.IsEnabled=RefreshCartButton.IsEnabled=OpenCartPortalButton.IsEnabled=CartChoices.IsEnabled=CanRemoveRows=false;
  RefreshCartButton.Content="⏳ Yenileniyor";
  // OperationCanceledException, which includes cancellation by the token, is reported as
  // cancelled. Any unlisted exception gets a generic read-failure message.
  try{await work();}catch(OperationCanceledException){CartStatus.Text="İşlem iptal edildi.";}
  catch(HttpRequestException ex){CartStatus.Text=RequestPortal.UserMessage.For(ex);}
  catch(TimeoutException ex){CartStatus.Text=ex.Message;}
  catch(InvalidOperationException ex){CartStatus.Text=ex.Message;}
  catch{CartStatus.Text="Sepet şu anda okunamadı.";}
  finally
  {
   busy=false;source.SetBusy(false);mutating=false;SupplierSearchFrame.IsEnabled=SupplierSuggestions.IsEnabled=OpenCartPortalButton.IsEnabled=true;
   RefreshCartButton.IsEnabled=selected is{Ready:true,Supported:true};CartChoices.IsEnabled=selected is{Ready:true,Supported:true};
   // Removal is allowed only for a ready, supported supplier whose cart has rows.
   CanRemoveRows=selected is{Ready:true,Supported:true}&&CartRows.Items.Count>0;
   if(deleteTrigger is Button trigger) trigger.IsEnabled=true;
   RefreshCartButton.Content="↻ Yenile";
   // Focus is not moved while the confirmation panel is visible, so it stays on its buttons.
   if(focused&&!closed&&DeleteConfirmation.Visibility!=Visibility.Visible) SupplierSearchFrame.Focus();
   if(closed) windowLifetime.Dispose();
  }
 }

 void AskRemoveCartRow(object sender,RoutedEventArgs e)
 {if(sender is FrameworkElement{DataContext:CartItem item} trigger){deleteTrigger=trigger;AskRemove(item);}}

 internal void AskRemove(CartItem item)
 {
  // Every guard must pass. The item must still be in the visible rows, and a cart must be selected
  // so its Id can be recorded.
  if(busy||selected==null||!CanRemoveRows||!source.CanWork||!CartRows.Items.Contains(item)||CartChoices.SelectedItem is not Cart cart)return;
  pendingDelete=item;pendingCart=cart.Id;SupplierPopup.IsOpen=false;
  DeleteSupplier.Text=selected.Label+" · "+cart.Name;
  DeleteProduct.Text=item.Code+" · "+item.Name;
  DeleteQuantity.Text=item.Brand+" · "+item.Quantity+" "+item.Unit;
  DeleteExplanation.Text="Bu ürün "+selected.Label+" sepetinden silinecek.";
  DeleteConfirmation.Visibility=Visibility.Visible;CancelDeleteButton.Focus();
 }

 void CancelRemoveCartRow(object sender,RoutedEventArgs e) => CancelRemove();

 internal void CancelRemove()
 {pendingDelete=null;DeleteConfirmation.Visibility=Visibility.Collapsed;deleteTrigger?.Focus();}

 async void ConfirmRemoveCartRow(object sender,RoutedEventArgs e)=>await ConfirmRemoveAsync();

 internal async Task ConfirmRemoveAsync()
 {
  if(pendingDelete is not{} item||busy||selected is not{} choice)return;
  // The confirmation is dropped if the cart changed or the row vanished since it was asked.
  if(CartChoices.SelectedItem is not Cart carts || carts.Id!=pendingCart || !CartRows.Items.Contains(item))
  {CancelRemove();return;}
  // Clears pendingDelete and hides the panel before the work starts; item and choice are already
  // held in locals.
  CancelRemove();
  await RunAsync(async()=>
  {
   // If the source does not confirm the removal, the rows are cleared so that no stale list
   // invites a second delete.
   if(!await source.RemoveAsync(choice,item,windowLifetime.Token))
   {ClearRows();CartStatus.Text="Toptancı silme işlemini doğrulamadı. Tekrar silmeden önce sepeti yenileyin.";CartEmptyMessage.Text=CartStatus.Text;return;}
   // Set after LoadRowsAsync so it replaces the VAT status that call writes.
   await LoadRowsAsync();CartStatus.Text=item.Code+" sepetten silindi.";
  },true);
 }

 void WindowKeyDown(object sender,KeyEventArgs e)
 {if(e.Key==Key.Escape&&pendingDelete!=null){CancelRemove();e.Handled=true;}}
}
