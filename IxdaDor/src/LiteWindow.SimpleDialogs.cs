/*
 * Builds the WPF dialogs that the lightweight window opens from its simple view: a code request
 * form that previews the request and either copies it, submits it or opens a mail draft;
 * maintenance guidance dialogs that lead to the driver utility; and a preview window that draws
 * the info page as an image. Click handlers copy the displayed session record through a JSON round
 * trip before passing it to a builder, so each dialog works on a snapshot that later readings do
 * not change. Builders create their controls in code, give key controls automation ids and return
 * the window for the caller to show modally. The remaining handlers refuse to close the main
 * window while the shared gate is busy and forward timer and button events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;

namespace IxdaDor
{
 public sealed partial class LiteWindow : Window
 {
  /// <summary>
  /// Parses the order from json and creates a bridge client. When the bridge has a configured
  /// endpoint, the send button submits through it; otherwise it opens a prefilled mail draft. The
  /// copy path works in both modes.
  /// </summary>
  Window BuildSimpleRequestForm(string json)
  {
   var order=Json.Read<OrderRequest>(json); var bridge=new OrderBridgeClient(root,service.DataRoot);
   // direct sets the expander header, the note text and the send button label, and picks which
   // branch the background send task takes.
   bool direct=bridge.HasConfiguredEndpoint;
   var window=Dialog(T("Zatraži kod","Request a code"),570,620);
   BrandTheme.Install(window);window.Background=Color("#F2F6FC");
   var stack=new StackPanel{Margin=new Thickness(24)};
   stack.Children.Add(SimpleText(T("Kod za tvoj štampač","A code for your printer"),25,"#163A70"));
   stack.Children.Add(SimpleText(order.Model+T(" · jedan reset"," · one reset"),17,"#07847C"));
   stack.Children.Add(SimpleText(T(
    "Pregledaj očitane podatke, kopiraj ceo zahtev i pošalji ga kako ti odgovara: Viberom, SMS-om, mejlom ili drugom porukom. Mejl nije obavezan za kopiranje.",
    "Review the reading, copy the complete request and share it via Viber, SMS, email or any other messenger. No email address is required to copy."),13,"#52647B"));
   // copyText starts as the exchange message for the chosen language. When the current record
   // matches this order, a reading summary is put in front of it.
   string copyText=RequestExchange.Message(json,english);
   // The summary is added only when the record read successfully, has a Before snapshot, and
   // matches the order's model and serial, so a reading from another device is never attached to
   // this request.
   if(record!=null&&record.State=="READ_OK"&&record.Model==order.Model&&record.Serial==order.Serial&&record.Before!=null)
   {
    var s=record.Before;var text=T("Očitano: ","Read at: ")+FormatTime(s.AtUtc)+Environment.NewLine
     +T("Status: ","Status: ")+s.State;int index=0;
    // Each usage row gets a 1-based number. For example, two rows produce lines starting "1." and
    // "2.". A null list leaves index at 0, so the next line adds the counter-unavailable text
    // instead.
    foreach(var row in s.Usages??new List<UsageRow>())text+=Environment.NewLine+(++index)+". "+T("Brojač: ","Counter: ")+row.Usage+" · "+row.Detail;
    if(index==0)text+=Environment.NewLine+T("Procenat brojača nije dostupan.","Counter percentage is unavailable.");
    text+=Environment.NewLine+T("Brojač nije senzor fizičke napunjenosti jastučića.","The counter is not a sensor of the pads' physical saturation.");
    copyText=text+Environment.NewLine+Environment.NewLine+copyText;
   }
   var preview=new TextBox{Text=copyText,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,Height=230,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(10)};
   AutomationProperties.SetAutomationId(preview,"RmRequestPreview");stack.Children.Add(preview);
   var recipient=SimpleText(T("Poslati na mejl: ","Send by email to: ")+"codes@tintex.example",17,"#163A70");recipient.FontWeight=FontWeights.SemiBold;
   AutomationProperties.SetAutomationId(recipient,"RmRequestRecipient");
   stack.Children.Add(new Border{Background=Color("#EAF2FF"),CornerRadius=new CornerRadius(10),Padding=new Thickness(12),Margin=new Thickness(0,10,0,0),Child=recipient});
   var feedback=SimpleText("",13,"#52647B");AutomationProperties.SetAutomationId(feedback,"RmRequestFeedback");
   // The button's Tag holds the text as it was built, and the click handler copies that value.
   var copy=FormButton(T("Kopiraj ceo zahtev","Copy complete request"),true);copy.Tag=copyText;
   AutomationProperties.SetAutomationId(copy,"RmCopyRequest");
   // Clipboard calls can throw, for example when another process holds the clipboard. The
   // exception message is shown in feedback instead of leaving the handler.
   copy.Click+=(s,a)=>{try{Clipboard.SetText((string)copy.Tag);feedback.Text=T("Kopirano je. Sada zalepi ceo tekst u Viber, SMS ili mejl. Kod važi samo za ovaj računar i instalaciju.","Copied. Paste the complete text into Viber, SMS or email. The code is valid only for this computer and installation.");}
    catch(Exception ex){feedback.Text=T("Kopiranje nije uspelo: ","Copy failed: ")+ex.Message;}};
   stack.Children.Add(copy);stack.Children.Add(feedback);
   stack.Children.Add(SimpleText(T(
    "Pošalji ceo tekst, uključujući BEGIN RM REQUEST i END RM REQUEST. Ako SMS skrati poruku, koristi Viber ili mejl.",
    "Send all the text, including BEGIN RM REQUEST and END RM REQUEST. If SMS truncates it, use Viber or email."),11,"#52647B"));
   var details=new StackPanel();
   var advanced=new Expander{Header=direct?T("Ili pošalji kroz program","Or send through the app"):T("Ili otvori popunjen mejl","Or open a completed email"),Content=details,Margin=new Thickness(0,12,0,0)};
   AutomationProperties.SetAutomationId(advanced,"RmRequestMailOptions");stack.Children.Add(advanced);
   details.Children.Add(SimpleText(T("Tvoj mejl za odgovor","Your reply email"),13,"#163A70"));
   var contact=new TextBox{MinHeight=40,Padding=new Thickness(10),FontSize=16,MaxLength=254,Margin=new Thickness(0,0,0,10)};
   AutomationProperties.SetAutomationId(contact,"RmRequestEmail");details.Children.Add(contact);
   var note=SimpleText(direct?T(
    "Zahtev se šalje Tintexu. Cena i način uplate dogovaraju se naknadno.",
    "The request is sent to Tintex. Price and payment are agreed separately."):T(
    "Otvorićemo popunjen mejl za codes@tintex.example. U mejlu pritisni Pošalji.",
    "We will open a completed email to codes@tintex.example. Press Send in your email app."),13,"#163A70");
   details.Children.Add(new Border{Background=Color("#EAF2FF"),CornerRadius=new CornerRadius(12),Padding=new Thickness(14),Child=note});
   stack.Children.Add(SimpleText(T(
    "Zahtev sadrži model, serijski broj i identifikatore instalacije/računara radi vezivanja koda za uređaj.",
    "The request includes the model, serial and installation/computer identifiers to bind the code to your device."),11,"#52647B"));
   if(record!=null&&LitePolicy.AlreadyAtResetValues(record))stack.Children.Add(SimpleText(T("Brojači su već resetovani. Ovaj zahtev je za novu probu sa novim kodom.","Counters are already reset. This requests another trial with a new code."),12,"#946200"));
   // Send starts disabled. validate enables it only outside demo mode, while nothing is being sent
   // or already submitted, and when the contact field passes the bridge's email check.
   var send=FormButton(direct?T("Pošalji zahtev","Send request"):T("Otvori popunjen mejl","Open completed email"),false);send.IsEnabled=false;
   AutomationProperties.SetAutomationId(send,"RmSendRequest");bool sending=false,submitted=false;
   // CheckEmail reports an invalid address by throwing, so any exception maps to false here.
   Func<string,bool> isEmail=text=>{try{OrderBridgeClient.CheckEmail(text);return true;}catch{return false;}};
   Action validate=()=>send.IsEnabled=!demo&&!sending&&!submitted&&isEmail(contact.Text);
   contact.TextChanged+=(s,a)=>validate();
   // The same conditions are checked again on click, because a click can arrive before validate
   // has refreshed the button.
   send.Click+=async(s,a)=>{if(demo||sending||submitted||!isEmail(contact.Text))return;
    // Setting sending before validate keeps the button disabled for the whole await, which blocks
    // a second submission.
    sending=true;validate();feedback.Text=direct?T("Šaljem zahtev Tintexu...","Sending to Tintex..."):T("Otvaram popunjen mejl...","Opening completed email...");
    // The work runs off the UI thread. The direct branch submits the order with its internal order
    // path and the reply address. The mail branch starts the mail URI through the shell and
    // returns null.
    try{var result=await Task.Run(()=>{if(direct)return bridge.Submit(order,bridge.InternalOrderPath(order.OrderId),contact.Text);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SimpleMailUri(json,contact.Text,english)){UseShellExecute=true});return null;});
     // Only a direct submit that the bridge reports as persisted closes the window. In mail mode
     // result is null, but && stops before Persisted is read.
     bool close=direct&&result.Persisted;
     // After a mail draft, submitted stays false, so the user can open the draft again. After a
     // direct submit, the button stays disabled.
     submitted=direct;sending=false;validate();
     feedback.Text=(close?T(
      "Zahtev je primljen. U Firebaseu je otvoren neobrađen zahtev, a cenu i uplatu dogovaramo posebno.",
      "Request received. An unhandled request exists in Firebase. Price and payment are agreed separately.")+Environment.NewLine:T(
      "Email draft je spreman. Tintex vidi ovaj zahtev tek kada klikneš Pošalji u mejl programu.",
      "Email draft is ready. Tintex receives this request only after you press Send in your email app."));
     // The short delay leaves the confirmation visible before the window closes.
     if(close){await Task.Delay(1200);window.Close();}}
    catch(Exception ex){sending=false;validate();feedback.Text=ex.Message.Contains("Saved submission conflict")?
     T("Za ovaj računar i instalaciju već postoji aktuelan zahtev. Tintex pregleda zahtev; ne uključuj i ne pali štampač. Ako želiš drugačiju komercijalnu ponudu, pošalji poruku na isti način bez kupovine.","A current request already exists for this computer and installation. Tintex is reviewing it; do not power on the printer. If you need a different offer, use the same request by message without buying yet."):
    T("Nije uspelo. Pokušaj ponovo. Ako ponovo ne uspe, koristi dugme Kopiraj ceo zahtev i pošalji ga ručno: ","Failed. Try again. If it still fails, use Copy complete request and send it manually: ")+ex.Message;
     Message(ex.Message);}};
   details.Children.Add(send);
   var close=FormButton(T("Zatvori","Close"),false);close.IsCancel=true;stack.Children.Add(close);
   // Closing asks for confirmation only when nothing was submitted and the contact field has no
   // valid address. Choosing Cancel keeps the form open.
   window.Closing+=(s,a)=>{if(!submitted&&!isEmail(contact.Text)&&MessageBox.Show(window,T(
    "Nije poslat niti otvoren email. Tekst je i dalje sačuvan u polju preko reset dugmeta.",
    "No email was sent or opened. The text is still in the Request a code field."),T("Pažnja","Notice"),MessageBoxButton.OKCancel)==MessageBoxResult.Cancel)a.Cancel=true;};
   window.Content=new ScrollViewer{Background=Color("#F2F6FC"),Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   return window;
  }
  /// <summary>
  /// Returns false for a null or demo record, a record the info page cannot be built from, or a
  /// device that is not allowed. Otherwise it checks the Before snapshot when the state is READ_OK
  /// and the After snapshot in any other state. A missing snapshot also gives false.
  /// </summary>
  internal static bool SimpleMaintenanceAllowed(SessionRecord target)
  {
   if(target==null||target.Demo||!InfoPage.CanCreate(target)||!target.Device.Allowed)return false;
   Snapshot s=target.State=="READ_OK"?target.Before:target.After;return s!=null&&Parser.OperationalState(s.State);
  }
  void SimpleMaintenanceClick(bool flushing)
  {
   // Refuses while an operation holds the gate, in demo mode, or when the displayed record fails
   // the maintenance check.
   if(gate.Busy||demo||!SimpleMaintenanceAllowed(SimpleDisplayRecord))return;
   // The JSON round trip gives the dialog its own copy of the displayed record.
   var target=Json.Read<SessionRecord>(Json.Write(SimpleDisplayRecord));
   BuildSimpleMaintenance(target,flushing).ShowDialog();
  }
  Window BuildSimpleMaintenance(SessionRecord target,bool flushing)
  {
   var window=Dialog(flushing?T("Ispiranje mastila","Ink flushing"):T("Čišćenje glave","Head cleaning"),650,650);
   var panel=new StackPanel{Margin=new Thickness(24),Background=Brushes.White};
   panel.Children.Add(SimpleText(flushing?T("Ispiranje mastila kroz cevčice","Flush ink through the tubes"):T("Čišćenje glave","Head cleaning"),23,"#173555"));
   panel.Children.Add(SimpleText("Epson "+target.Model+" · "+target.Serial,16,"#07847C"));
   panel.Children.Add(SimpleText(T(
    "Može pre ili posle reseta. Ne troši reset kod.",
    "Available before or after resetting. Does not consume a reset code."),13,"#52647B"));
   panel.Children.Add(SimpleText(flushing?
    T("U Epson održavanju potraži Power Cleaning ili Power Ink Flushing, ako ih drajver nudi za ovaj model. To su postupci zamene mastila u cevčicama. Ovo nije punjenje sredstvom za čišćenje niti inicijalno punjenje novog štampača.",
    "In Epson maintenance, look for Power Cleaning or Power Ink Flushing if offered for this model. These replace ink in the tubes. This is not a cleaning-fluid fill or initial printer charging."):
    T("Prvo pregledaj test dizni. Ako postoje prekidi, u Epson održavanju izaberi Head Cleaning / Čišćenje glave. Sačekaj završetak jednog ciklusa, pa uradi novi test dizni.",
    "Inspect a nozzle check first. If there are gaps, select Head Cleaning in Epson maintenance. Wait for one cycle to finish, then run another nozzle check."),13,"#52647B"));
   panel.Children.Add(SimpleText(flushing?
    T("Ispiranje troši više mastila i kapaciteta jastučića. Proveri nivoe u svim rezervoarima i interval posle poslednjeg dubinskog čišćenja prema uputstvu svog modela. Za L3250: svaki rezervoar najmanje 1/3 pun i najmanje 12 sati između dva Power Cleaning postupka.",
    "Flushing consumes more ink and waste-pad capacity. Check all tank levels and the interval since the last power cleaning in your model's guide. For L3250: each tank at least one-third full and at least 12 hours between Power Cleaning cycles."):T(
    "Tintex test i info strana proverava otisak kroz drajver. Za originalni test pojedinačnih dizni izaberi Nozzle Check u Epson održavanju.","The Tintex test and info page checks driver-rendered print quality. For the original individual-nozzle test, select Nozzle Check in Epson maintenance."),13,"#52647B"));
   panel.Children.Add(SimpleText(T(
    "Sledeće dugme otvara drajver za ovaj USB uređaj. Tamo biraš i potvrđuješ postupak. Ako opcije nema, ovaj način ispiranja nije dostupan kroz taj drajver. Tintex ne pokreće ciklus automatski i ne prijavljuje ga kao završen samo zato što je prozor zatvoren.",
    "The next button opens the driver for this USB device. Select and confirm the procedure there. If the option is absent, flushing is not available through that driver. Tintex does not start a cycle automatically or mark it complete when the dialog closes."),13,"#52647B"));
   var open=FormButton(T("Otvori Epson održavanje","Open Epson maintenance"),true);
   AutomationProperties.SetAutomationId(open,"RmMaintenanceOpenDriver");
   // For flushing, the open button starts disabled and only the acknowledgement checkbox below can
   // enable it. For cleaning, it depends on the allowed check and demo mode.
   open.IsEnabled=SimpleMaintenanceAllowed(target)&&!demo&&!flushing;
   if(flushing)
   {
    var acknowledged=new CheckBox{Content=new TextBlock{Text=T("Proverio/la sam nivoe mastila i uslove iz uputstva za ovaj model.","I checked the ink levels and the requirements in this model's guide."),TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,12,0,12)};
    // Checking the box runs the allowed check again on the copied target. Unchecking always
    // disables the button.
    acknowledged.Checked+=(s,a)=>open.IsEnabled=!demo&&SimpleMaintenanceAllowed(target);
    acknowledged.Unchecked+=(s,a)=>open.IsEnabled=false;panel.Children.Add(acknowledged);
   }
   // The dialog closes first, then the driver maintenance opens for the same target and mode.
   open.Click+=(s,a)=>{window.Close();OpenSimpleMaintenance(target,flushing);};
   panel.Children.Add(open);
   var close=FormButton(T("Zatvori","Close"),false);close.Click+=(s,a)=>window.Close();panel.Children.Add(close);
   window.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   return window;
  }
  void SimpleInfoPrintClick(object sender,RoutedEventArgs e)
  {
   // Opens the preview only when no operation holds the gate and an info page can be built from
   // the displayed record.
   if(gate.Busy||!InfoPage.CanCreate(SimpleDisplayRecord))return;
   var target=Json.Read<SessionRecord>(Json.Write(SimpleDisplayRecord));
   var data=InfoPage.Create(target,english);
   BuildInfoPreview(target,data).ShowDialog();
  }
  Window BuildInfoPreview(SessionRecord target,InfoPageData data)
  {
   return BuildInfoWindow(target,data,false);
  }
  /// <summary>
  /// Used for both the pre-test preview and the final report. finalReport swaps the header text for
  /// the outcome, changes the print button label, and adds the copy note and the image export
  /// button.
  /// </summary>
  Window BuildInfoWindow(SessionRecord target,InfoPageData data,bool finalReport)
  {
   var window=Dialog(T("Tintex test i info strana","Tintex test and info page"),790,850);
   var panel=new DockPanel{Margin=new Thickness(16)};
   var header=new StackPanel{Margin=new Thickness(0,0,0,10)};DockPanel.SetDock(header,Dock.Top);panel.Children.Add(header);
   header.Children.Add(SimpleText("Epson "+target.Model+" · "+target.Serial,18,"#173555"));
   header.Children.Add(SimpleText(finalReport?InfoPage.Outcome(data):T(
    "Pre štampe očitavamo stanje ponovo. Posle izlaska lista sledi drugo očitavanje i poređenje na ekranu.",
    "We read fresh status before printing. After paper output we read again and show a comparison."),13,"#52647B"));
   if(data.Verified)header.Children.Add(SimpleText(T(
    "Izveštaj uključuje sačuvano stanje pre reseta i posle paljenja. Očitavanja testa prikazana su zasebno.",
    "The report includes saved readings before reset and after power-on. Print-test readings are shown separately."),13,"#52647B"));
   var tools=new WrapPanel();tools.Children.Add(SimpleText(T("Broj kopija: ","Copies: "),13,"#52647B"));
   var count=new ComboBox{MinWidth=70,Height=34,Margin=new Thickness(8,0,16,0)};
   // The combo holds the integers 1 to 10 with 1 selected, so SelectedItem can be cast directly to
   // int.
   for(int i=1;i<=10;i++)count.Items.Add(i);count.SelectedIndex=0;
   AutomationProperties.SetAutomationId(count,"RmInfoCopies");tools.Children.Add(count);
   var send=FormButton(finalReport?T("Odštampaj sačuvano poređenje","Print saved comparison"):T("Pokreni test: očitaj → štampaj → očitaj","Run test: read → print → read"),true);send.Margin=new Thickness(0);
   // Printing is disabled in demo mode and for a demo record.
   send.IsEnabled=!demo&&!target.Demo;
   AutomationProperties.SetAutomationId(send,"RmInfoSend");tools.Children.Add(send);
   header.Children.Add(tools);
   // The window closes before RunInfoPrint starts, so the read-print-read sequence runs without
   // this dialog open.
   send.Click+=(s,a)=>{int copies=(int)count.SelectedItem;window.Close();RunInfoPrint(target,data,copies,finalReport);};
   if(finalReport)
   {
    header.Children.Add(SimpleText(T(
     "Dodatna štampa je kopija završenog izveštaja. Ne pokreće novi test niti novo očitavanje.",
     "Additional printing copies the completed report. It does not run a new test or take a new reading."),13,"#52647B"));
    var picture=FormButton(T("Sačuvaj poređenje kao sliku","Save comparison as image"),false);
    picture.Click+=(s,a)=>
    {
     // The default name adds a local timestamp in the yyyyMMdd-HHmmss pattern to a fixed prefix,
     // so saves in different seconds do not collide.
     var dialog=new SaveFileDialog{Filter="PNG image|*.png",FileName="Tintex-test-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".png"};
     if(dialog.ShowDialog(window)==true)
      try{SaveInfoImage(data,dialog.FileName);}catch(Exception ex){Message(ex.Message);}
    };
    header.Children.Add(picture);
   }
   var image=new Image{Stretch=Stretch.Uniform};
   // 827×1169 pixels at 100 dpi is an A4 page of 8.27×11.69 inches, drawn by InfoPage.Draw at unit
   // scale.
   using(var bitmap=new Bitmap(827,1169))
   {
    bitmap.SetResolution(100,100);
    using(var g=Graphics.FromImage(bitmap))
    {
     g.Clear(System.Drawing.Color.White);
     InfoPage.Draw(g,data,1,1);
    }
    using(var stream=new MemoryStream())
    {
     // The stream is rewound after saving; otherwise the decoder would start reading at the end
     // and find no data.
     bitmap.Save(stream,ImageFormat.Png);stream.Position=0;
     var source=new System.Windows.Media.Imaging.BitmapImage();
     // OnLoad decodes the image during EndInit, so the stream can be disposed when the using block
     // ends. Freeze makes the bitmap immutable.
     source.BeginInit();source.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
     source.StreamSource=stream;source.EndInit();source.Freeze();image.Source=source;
    }
   }
   panel.Children.Add(new ScrollViewer{Content=image,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
   window.Content=panel;
   return window;
  }
  static void SaveInfoImage(InfoPageData data,string path)
  {
   // The canvas is twice the preview size. ScaleTransform(2,2) lets Draw use the same page
   // coordinates. Setting 200 dpi after drawing keeps the physical size at one A4 page while
   // doubling the detail.
   using(var bitmap=new Bitmap(1654,2338))
   {
    bitmap.SetResolution(100,100);
    using(var g=Graphics.FromImage(bitmap))
    {
     g.Clear(System.Drawing.Color.White);g.ScaleTransform(2,2);
     InfoPage.Draw(g,data,1,1);
    }
    bitmap.SetResolution(200,200);
    bitmap.Save(path,ImageFormat.Png);
   }
  }
  void SaveMotionClick(object s,RoutedEventArgs e){SaveMotion();}
  void SaveMotionChanged(object s,RoutedEventArgs e){SaveMotion();}
  /// <summary>
  /// Shows elapsed time as minutes:seconds. The minutes field holds only the minutes component, so
  /// it runs from 00 to 59.
  /// </summary>
  void ClockTick(object s,EventArgs e){time.Text=watch.Elapsed.ToString(@"mm\:ss");}
  void MotionTick(object s,EventArgs e){RefreshMotion();}
  void WindowClosing(object s,CancelEventArgs e)
  {
   // Closing is cancelled while the gate reports busy, so the window stays open until the running
   // operation ends.
   if(gate.Busy)
   {
    e.Cancel=true;Message(T("Postupak radi. Sačekajte završetak; uređaj se ne prekida gašenjem prozora.",
     "An operation is active. Wait for it to finish before closing."));
   }
  }
  /// <summary>
  /// Marks the window as closing and stops the clock timer once the window is gone.
  /// </summary>
  void WindowClosed(object s,EventArgs e){closing=true;clock.Stop();}
  void CheckPendingClick(object s,RoutedEventArgs e){CheckPending();}
  void StartupListClick(object s,RoutedEventArgs e){SimpleStartupList();}
  List<DeviceInfo> DiscoverDevices()
  {
   return service.Discover();
  }
  void VerifyRecord()
  {
   service.Verify(record,true);
  }
 }
}
