/*
 * Partial WPF window logic that turns button clicks into guarded operations, keeps controls,
 * progress and the elapsed-time clock in step with the busy gate, and builds the modal dialogs and
 * branded buttons. The busy gate is shared state. Async handlers return early while it is busy,
 * and UpdateButtons, RefreshMotion and OnProgress read it to enable controls, animate progress and
 * drop stale updates. Builders register their buttons in disabledWhileBusy and translations, so
 * later busy changes and language changes reach them. The current record, grant and demo flag
 * drive which actions are enabled and which history entries appear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxdaDor
{
 public sealed partial class LiteWindow:Window
 {
  internal void ShowStartupWarning(string warning)
  {
   // Shows the warning twice: once as a bilingual notice carrying the text, then as a blocking
   // message box.
   Notice("Program je otvoren uz ograničenje. Proverite obaveštenje.","The application opened with a limitation. Review the notice.",warning);Message(warning);
  }
  void RecordOutcome()
  {
   // Reads record.State, so a record must be loaded; the semantic view is rebuilt first so both
   // render calls see the fresh state.
   semantic=OperationResultView.ForState(record.State,record.Note);
   RenderRecord();
   RenderOutcome();
  }
  void OnProgress(string value)
  {
   if(closing)return;
   // The ticket is captured now, and the queued callback checks it later on the UI thread, so
   // progress from a finished earlier operation cannot overwrite the phase text of a newer one.
   int ticket=gate.Ticket;
   Dispatcher.BeginInvoke(new Action(() =>
   {
    // A null progress value is shown as an empty, translated phase.
    if(!closing && gate.Busy && gate.Ticket==ticket) phase.Text=I18n.M(value??"");
   }));
  }

  /// <summary>
  /// Persists the reduced-motion choice as "1" or "0" through an atomic write, then reapplies the
  /// motion policy at once.
  /// </summary>
  void SaveMotion(){var path=SettingPath("reduced-motion.txt");Files.Atomic(path,reduced.IsChecked==true?"1":"0");RefreshMotion();}
  void RefreshMotion()
  {
   bool hidden=WindowState==WindowState.Minimized;
   // The bar animates only when LitePolicy.Motion allows it for the busy state, the user's
   // reduced-motion choice, the system animation setting and whether the window is minimized.
   progress.IsIndeterminate=LitePolicy.Motion(gate.Busy,reduced.IsChecked==true,SystemParameters.ClientAreaAnimation,hidden);
   progress.Value=0;
   // The clock runs only while busy and not minimized; elapsed time is shown as minutes and
   // seconds, e.g. 83 seconds gives 01:23.
   if(gate.Busy && !hidden){clock.Start();time.Text=watch.Elapsed.ToString(@"mm\:ss");}else clock.Stop();
   RefreshBrand();
  }

  void UpdateButtons()
  {
   // Every button built by BrandUtility or BrandAction is in this list, so all of them lock during
   // an operation.
   foreach(var item in disabledWhileBusy)item.IsEnabled=!gate.Busy;
   language.IsEnabled=!gate.Busy;devices.IsEnabled=!gate.Busy;
   var device=devices.SelectedItem as DeviceInfo;
   // Reading needs an idle gate and a selected device whose Allowed flag is set.
   if(read!=null)read.IsEnabled=!gate.Busy && device!=null && device.Allowed;
   if(reset!=null){reset.IsEnabled=!gate.Busy && !demo;reset.ToolTip=ResetHint();}
   if(resetHelp!=null)resetHelp.Text=ResetHint();
   // Enabling comes from LitePolicy, while visibility needs a loaded record whose state Labels
   // allows to verify.
   if(verify!=null){verify.IsEnabled=LitePolicy.CanVerify(record,gate.Busy,demo);verify.Visibility=record!=null && Labels.CanVerify(record.State)?Visibility.Visible:Visibility.Collapsed;}
   if(activate!=null)activate.IsEnabled=!gate.Busy && !demo;
   // Ordering needs a READ_OK record, no existing grant, no active computer in Commerce and a shop
   // that reports ready.
   if(order!=null)order.IsEnabled=!gate.Busy && !demo && record!=null && record.State=="READ_OK" && grant==null && service.Commerce.ActiveComputer==null && service.Commerce.ShopReady;
   // Export is also allowed with no record, as long as a current service folder exists.
   if(export!=null)export.IsEnabled=!gate.Busy && ((record??simpleCompleted)!=null || !string.IsNullOrEmpty(service.CurrentFolder));
   UpdateSimple();
  }

  void DiscoverClick(object s,RoutedEventArgs e)
  {
   Discover(s,e);
  }

  void ReadClick(object s,RoutedEventArgs e)
  {
   Read(s,e);
  }

  void ResetClick(object s,RoutedEventArgs e)
  {
   Reset();
  }

  void VerifyClick(object s,RoutedEventArgs e)
  {
   VerifyAfterRestart();
  }

  void ActivateClick(object s,RoutedEventArgs e)
  {
   EnterLicense();
  }

  string AskOrderEmail()
  {
   var prompt=Dialog(T("Kontakt za zahtev","Request contact"),500,230);
   var panel=new StackPanel{Margin=new Thickness(20)};
   panel.Children.Add(new TextBlock{Text=T("Kontakt mejl za ovaj zahtev. Slanje zahteva ne potvrđuje uplatu.","Contact email for this request. Submitting does not confirm payment."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
   var box=new TextBox{MinHeight=34,Margin=new Thickness(0,0,0,14)};panel.Children.Add(box);
   var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
   var cancel=new Button{Content=T("Odustani","Cancel"),Padding=new Thickness(14,8,14,8),IsCancel=true,Margin=new Thickness(0,0,8,0)};
   var save=new Button{Content=T("Sačuvaj i pošalji zahtev","Save and submit request"),Padding=new Thickness(14,8,14,8),IsDefault=true};
   // Save closes the dialog only if CheckEmail does not throw; otherwise its message is shown and
   // the dialog stays open for correction.
   save.Click+=(sender,args)=>{try{OrderBridgeClient.CheckEmail(box.Text);prompt.DialogResult=true;}catch(Exception error){Message(error.Message);}};
   actions.Children.Add(cancel);actions.Children.Add(save);panel.Children.Add(actions);prompt.Content=panel;
   // Returns the trimmed address on save and null on cancel or close; CheckEmail saw the untrimmed
   // text.
   return prompt.ShowDialog()==true?box.Text.Trim():null;
  }
  void OrderClick(object s,RoutedEventArgs e)
  {
   SubmitOrder();
  }

  async void EngineClick(object s,RoutedEventArgs e)
  {
   // Ignoring clicks while busy prevents a second operation from starting over a running one.
   if(gate.Busy)return;
   await Work("Učitavam EWR ZIP…","Importing EWR ZIP…",ImportEwrArchive);
  }

  async void ExportClick(object s,RoutedEventArgs e)
  {
   if(gate.Busy)return;
   await Work("Izvozim Reset & Clean report…","Exporting Reset & Clean report…",async () =>
   {
    // The record wins over simpleCompleted; when only the current folder enabled export, null is
    // passed to Export.
    var target=record??simpleCompleted;
    // The default name carries a local timestamp in yyyyMMdd-HHmm form; the dialog itself does not
    // warn before an existing file is overwritten.
    var pickedArchive=new SaveFileDialog{Filter="ZIP (*.zip)|*.zip",FileName="RM-reset-clean-paket-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".zip",OverwritePrompt=false};
    // Cancelling the file dialog ends the work with no notice or message.
    if(pickedArchive.ShowDialog(this)!=true)return;
    // Export runs on the thread pool so the window stays responsive; the returned name is shown in
    // the notice.
    var name=await Task.Run(()=>service.Export(target,pickedArchive.FileName));
    Notice("Reset & Clean izveštaj je izvezen.","Reset & Clean report was exported.",name);
    Message(T("Zip je sačuvan. Pošaljite ga ručno na support@service-desk.example; program ne šalje mejlove.","Zip saved. Send it manually to support@service-desk.example; the application does not send email."));
   });
  }

  async void OpenDriverMaintenanceClick(object s,RoutedEventArgs e)
  {
   var device=devices.SelectedItem as DeviceInfo;
   if(device==null)
   {
    Message(T("Izaberite RM uređaj koji je priključen. Ovaj sledeći prozor služi samo za održavanje drajvera, ne za prečišćavanje.","Select the attached RM device. The following window is only for driver maintenance, not cleaning."));
    return;
   }
   // The queue is chosen before Work starts, so any choice dialog appears while the window is
   // still idle.
   var queues=PrintServices.List();
   var queue=PickQueue(queues);
   if(queue==null)return;
   await Work("Otvaram RM prozor za održavanje drajvera…","Opening the RM driver maintenance window…",async () =>
   {
    // The device lease is held only while the maintenance dialog call runs, with this window's
    // handle passed as its owner.
    using(new DeviceLease())DriverMaintenance.OpenDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle,queue);
    Notice("RM prozor za održavanje drajvera je otvoren.","RM driver maintenance window opened.","Bezbednosne postavke proverava firmver sa pravim papirom u plitkom sloju. Nikad ga ne mešajte sa Cleaning prečišćavanjem.");
   });
  }

  bool Confirm(string text)
  {return MessageBox.Show(this,text,"RM Reset & Clean",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;}

  void Message(string text)
  {MessageBox.Show(this,text,"RM Reset & Clean",MessageBoxButton.OK,MessageBoxImage.Information);}

  /// <summary>
  /// Without a selected device it returns the current record, which may be null. It returns the
  /// record if its device has the same USB path, compared ignoring case. Otherwise it returns a new
  /// unsaved record with the model, an empty serial and the device.
  /// </summary>
  SessionRecord QueueContext()
  {
   var device=devices.SelectedItem as DeviceInfo;
   if(device==null)
    return record;
   if(record!=null && record.Device!=null && string.Equals(record.Device.UsbPath,device.UsbPath,StringComparison.OrdinalIgnoreCase))return record;
   return new SessionRecord{Model=device.Model,Serial="",Device=device};
  }

  PrintQueueInfo PickQueue(System.Collections.Generic.List<PrintQueueInfo> list,bool chooseAgain=false)
  {
   // An empty or null list shows a message and returns null, so callers must treat null as "no
   // queue".
   if(list==null||list.Count==0)
   {
    Message(T("Nije pronađen odgovarajući red za štampu. Proverite instalaciju drajvera.","No matching print queue found. Check the installed driver."));
    return null;
   }
   SessionRecord context=QueueContext();
   PrintQueueInfo remembered=queueChoice.Find(context,list);
   if(!chooseAgain)
   {
    // Unless chooseAgain is set, an automatic match for the context device is tried first and
    // remembered without asking.
    PrintQueueInfo selected=UsbQueueResolver.Resolve(context==null?null:context.Device,list,remembered,UsbQueueResolver.DevicePathForPort);
    if(selected!=null)
    {queueChoice.Remember(context,selected);RenderRecord();return selected;}
    // With no context, a remembered queue is reused as is, without storing it again.
    if(context==null && remembered!=null)return remembered;
   }
   // Otherwise the user picks; cancelling returns null and leaves the remembered choice unchanged.
   var prompt=new QueueChoiceDialog(this,list,context,remembered,english);
   if(prompt.ShowDialog()!=true)return null;
   var selectedPrimary=prompt.SelectedQueue;
   queueChoice.Remember(context,selectedPrimary);
   RenderRecord();
   return selectedPrimary;
  }

  string ResetConsent(SessionRecord r)
  {
   var prompt=BuildSimpleConsent(r);
   // The serial doubles as the consent result: callers get null when the user declines.
   return prompt.ShowDialog()==true?r.Serial:null;
  }

  Window Dialog(string title,double width,double height)
  {
   // Each side is capped at the work area minus 32 px, e.g. a requested width of 800 on a 700 px
   // work area becomes 668.
   return new Window
   {
    Owner=this,Title=title,Width=Math.Min(width,SystemParameters.WorkArea.Width-32),Height=Math.Min(height,SystemParameters.WorkArea.Height-32),
    WindowStartupLocation=WindowStartupLocation.CenterOwner,FontFamily=FontFamily,FontSize=14,
    Background=System.Windows.Media.Brushes.White,
    Foreground=Color("#17263D"),ResizeMode=ResizeMode.CanResize
   };
  }

  void ShowHistory()
  {
   if(gate.Busy)return;
   try
   {
    // Only entries matching the current demo mode are listed; list box positions match rows
    // indexes, which the selection below relies on.
    var rows=service.History().Where(x=>x.Demo==demo).ToList();
    var w=Dialog(T("Servisna istorija","Service history"),700,450);
    var box=new ListBox{Margin=new Thickness(14),SelectedIndex=-1};
    foreach(var r in rows)box.Items.Add(r.LocalTime+"  "+r.Model+"  "+r.Serial+"  "+r.StateLabel);
    var panel=new DockPanel();
    var open=new Button{Content=T("Otvori izabrani nalog","Open selected record"),Margin=new Thickness(14),Padding=new Thickness(12)};
    DockPanel.SetDock(open,Dock.Bottom);panel.Children.Add(open);panel.Children.Add(box);
    // Open closes the dialog only when an item is selected, so a true result always has a valid
    // index.
    open.Click+=(s,e)=>{if(box.SelectedIndex>=0)w.DialogResult=true;};
    w.Content=panel;
    if(w.ShowDialog()==true)
    {
     record=rows[box.SelectedIndex];
     grant=service.Commerce.Find(record);
     // Record and grant are set before rendering and button refresh; the device selection is
     // cleared with changing raised around that assignment.
     changing=true;devices.SelectedIndex=-1;changing=false;RecordOutcome();UpdateButtons();
    }
   }
   catch(Exception e){Notice("Istorija nije učitana.","History could not be loaded.",e.Message);}
  }

  void CheckPending()
  {
   try
   {
    // The notice appears only when no record is loaded and history holds a verifiable entry for
    // the same demo mode.
    if(record==null && service.History().Any(r=>r.Demo==demo && Labels.CanVerify(r.State)))
     Notice("Postoji raniji nalog bez završne provere. Sačuvan je u Istoriji. Klikni Očitaj štampač za trenutno priključen uređaj.","An earlier job still needs verification. It is preserved in History. Click Read printer for the currently connected device.",null);
   }catch(Exception e){Notice("Provera prethodnih naloga nije uspela.","Previous-session check failed.",e.Message);}
  }

  void ShowLog()
  {
   if(gate.Busy)return;
   var w=Dialog(T("Tehnički zapis — samo čitanje","Technical log — read only"),800,550);
   // With a record loaded, its JSON comes before the tail of the current log.
   string text=record==null?Files.Tail(service.CurrentLog):Json.Write(record)+Environment.NewLine+Files.Tail(service.CurrentLog);
   w.Content=new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(16)};
   w.ShowDialog();
  }

  void Contact()
  {Message(T("RM softver — podrška\nsupport@service-desk.example\n\nPošaljite zahtev za aktivaciju ili sačuvani izveštaj sa opisom problema na ovaj e-mail. Slanje je ručno; program ne potvrđuje uplatu niti izdaje aktivaciju.","RM softver — support\nsupport@service-desk.example\n\nManually email your activation request or exported report with a problem description to this address. The application does not confirm payment or issue activation."));}

  static string Glyph(string name)
  {
   // Only seven names are known; any other name throws, so every glyph key passed to BrandUtility
   // must be one of them.
   switch(name)
   {
    case "request":return "M3,6 L21,6 21,18 3,18 Z M3,7 L12,13 21,7";
    case "key":return "M9,13 A4,4 0 1 1 9,5 A4,4 0 0 1 9,13 Z M12,11 L21,20 M17,16 L19,14";
    case "history":return "M12,2 A10,10 0 1 1 12,22 A10,10 0 0 1 12,2 Z M12,6 L12,12 16,14";
    case "export":return "M5,2 L15,2 20,7 20,22 5,22 Z M14,2 L14,8 20,8 M12,11 L12,18 M9,15 L12,18 15,15";
    case "archive":return "M3,7 L8,3 21,3 21,20 3,20 Z M3,8 L21,8 M10,12 L14,12 M10,16 L14,16";
    case "log":return "M5,2 L19,2 19,22 5,22 Z M8,7 L16,7 M8,11 L16,11 M8,15 L14,15";
    case "support":return "M3,13 A9,9 0 0 1 21,13 M3,13 L3,18 7,18 7,12 3,12 M21,13 L21,18 17,18 17,12 21,12 M17,20 Q14,23 10,21";
    default:throw new ArgumentOutOfRangeException("name");
   }
  }

  Button BrandUtility(string sr,string en,string glyph,RoutedEventHandler click)
  {
   var content=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
   content.Children.Add(new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse(Glyph(glyph)),Stroke=BrandTheme.Brush("#2B659D"),StrokeThickness=1.7,Width=17,Height=17,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,8,0)});
   var text=Label(sr,en,12);text.Margin=new Thickness(0);text.FontWeight=FontWeights.SemiBold;content.Children.Add(text);
   var button=new Button{Content=content,Style=(Style)FindResource("RmButton"),Background=System.Windows.Media.Brushes.White,Foreground=BrandTheme.Brush("#24466E"),BorderBrush=BrandTheme.Brush("#D7E4F2"),BorderThickness=new Thickness(1),Padding=new Thickness(11,7,11,7),MinHeight=38,Margin=new Thickness(0,0,7,7)};
   button.Click+=click;disabledWhileBusy.Add(button);
   // The accessible name is set each time the translations run, following the current language.
   translations.Add(delegate{AutomationProperties.SetName(button,T(sr,en));});
   return button;
  }

  string ApprovedLink(string key)
  {
   try
   {
    // A missing links.json gives null; any read or parse failure is also caught and returns null.
    var file=Path.Combine(root,"settings","links.json");if(!File.Exists(file))return null;
    // The value is pulled by a regex on "key": "value" rather than a JSON parser, so only a plain
    // quoted string on that key matches.
    var match=System.Text.RegularExpressions.Regex.Match(File.ReadAllText(file),"\""+System.Text.RegularExpressions.Regex.Escape(key)+"\"\\s*:\\s*\"([^\"]*)\"");
    // Only an absolute https address is returned, in its normalized form.
    Uri uri;return match.Success && Uri.TryCreate(match.Groups[1].Value,UriKind.Absolute,out uri) && uri.Scheme==Uri.UriSchemeHttps ? uri.AbsoluteUri : null;
   }catch{return null;}
  }

  void OpenConfiguredLink(string key)
  {
   // Nothing opens, and no message appears, when no approved link exists for the key.
   var url=ApprovedLink(key);if(!string.IsNullOrEmpty(url))Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
  }

  Border BrandPill(string sr,string en,string background,string foreground)
  {
   var label=Label(sr,en,10);label.Margin=new Thickness(0);label.FontWeight=FontWeights.Bold;label.Foreground=BrandTheme.Brush(foreground);
   return new Border{Background=BrandTheme.Brush(background),CornerRadius=new CornerRadius(8),Padding=new Thickness(8,4,8,4),Child=label,VerticalAlignment=VerticalAlignment.Center};
  }

  Border BrandCard(UIElement content,string background)
  {
   return new Border{Background=BrandTheme.Brush(background),CornerRadius=new CornerRadius(17),BorderBrush=BrandTheme.Brush("#DDE7F2"),BorderThickness=new Thickness(1),Padding=new Thickness(18,14,18,14),Margin=new Thickness(0,0,0,12),Child=content};
  }

  Button BrandAction(string sr,string en,string subSr,string subEn,string badgeSr,string badgeEn,string iconPath,string accent,string tint,RoutedEventHandler click)
  {
   var content=new Grid();
   // A fixed 55 px icon column sits beside a text column that holds the badge, title and subtitle.
   content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(55)});content.ColumnDefinitions.Add(new ColumnDefinition());
   var icon=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse(iconPath),Stroke=System.Windows.Media.Brushes.White,StrokeThickness=1.6,Width=25,Height=25,Stretch=System.Windows.Media.Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
   var capsule=new Border{Width=44,Height=44,CornerRadius=new CornerRadius(13),Background=BrandTheme.Brush(accent),Child=icon,VerticalAlignment=VerticalAlignment.Center};
   content.Children.Add(capsule);
   var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(text,1);
   var row=new DockPanel{LastChildFill=false};
   var pill=BrandPill(badgeSr,badgeEn,"#FFFFFF",accent);
   row.Children.Add(pill);text.Children.Add(row);
   var title=Label(sr,en,17);title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0,6,0,3);text.Children.Add(title);
   var sub=Label(subSr,subEn,12);sub.Foreground=BrandTheme.Brush("#405572");sub.Margin=new Thickness(0);text.Children.Add(sub);
   // Delegate equality compares target and method, so only the button wired to ResetClick exposes
   // its subtitle as resetHelp, which UpdateButtons rewrites with ResetHint.
   content.Children.Add(text);if(click==new RoutedEventHandler(ResetClick))resetHelp=sub;
   var button=new Button{Content=content,Style=(Style)FindResource("RmButton"),Background=BrandTheme.Gradient("#FFFFFF",tint),BorderBrush=BrandTheme.Brush(tint),BorderThickness=new Thickness(1),Padding=new Thickness(14,12,14,12),HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Center,MinHeight=106};
   // On each translation pass, the accessible name follows the title and the tooltip follows the
   // subtitle.
   button.Click+=click;disabledWhileBusy.Add(button);translations.Add(delegate{AutomationProperties.SetName(button,T(sr,en));button.ToolTip=T(subSr,subEn);});
   return button;
  }
 }
}
