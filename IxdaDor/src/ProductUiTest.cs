/*
 * Drives the product's WPF windows off screen against synthetic session data, and turns any broken
 * expectation into an exception that Run prints before returning 1. Run creates one Application,
 * then for each language and two widths builds a LiteWindow, sets its private fields and calls its
 * private handlers through reflection, captures it to PNG and opens its modals through
 * RenderModal. RenderModal starts a dispatcher timer before calling a click handler, so the timer
 * can find the owned dialog, check its controls, capture it and close it while the handler is
 * still blocked showing it. The Check methods then cover queue choice and memory, reset
 * prerequisites, the direct nozzle button and request sharing, each with its own data folder under
 * output.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading;
namespace IxdaDor {
  internal static class ProductUiTest {
    /// <summary>
    /// Returns 0 only when every check passes, and 1 after writing any exception to standard error;
    /// output receives the screenshots and the per-pass data folders.
    /// </summary>
    internal static int Run(string root, string output) {
      try {
        Directory.CreateDirectory(output); I18n.Load(root);
        // With OnExplicitShutdown the Application survives while windows open and close one after
        // another; the default OnLastWindowClose mode would shut it down when the first window
        // closes.
        var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
        // Four passes: Serbian at 1020 and 760 pixels, then English at both. The modal and queue
        // checks run only at 1020, and the stacking check runs only at 760.
        foreach(bool en in new[]{false,true}) foreach(int width in new[]{1020,760}) {
          // Each pass gets its own folder, for example data-en760, and its language.txt is written
          // before the LiteWindow using that folder is constructed.
          string data=Path.Combine(output,"data-"+(en?"en":"sr")+width); Directory.CreateDirectory(data); Files.Atomic(Path.Combine(data,"language.txt"),en?"en":"sr");
          // Private members are reached by name through reflection, so renaming any of these
          // LiteWindow fields or methods breaks the test at run time, not at compile time.
          var w=new LiteWindow(root,true,data); var flags=BindingFlags.Instance|BindingFlags.NonPublic; var service=(Service)typeof(LiteWindow).GetField("service",flags).GetValue(w);
          // The fixture device is read through the window's own service, and the resulting device
          // becomes the only, selected entry of the device combo.
          var record=service.Read(Fixtures.Device()); var ui=(ComboBox)typeof(LiteWindow).GetField("devices",flags).GetValue(w);
          ui.ItemsSource=new[]{record.Device}; ui.SelectedIndex=0;
          // The record is stored before RecordOutcome and UpdateButtons run, because both take no
          // arguments and work on the window's state.
          typeof(LiteWindow).GetField("record",flags).SetValue(w,record); typeof(LiteWindow).GetMethod("RecordOutcome",flags).Invoke(w,null);
          typeof(LiteWindow).GetMethod("UpdateButtons",flags).Invoke(w,null);
          // Manual placement at -10000,-10000 with no taskbar entry keeps the window off screen
          // while still realizing it, and UpdateLayout sets ActualWidth and ActualHeight before
          // Capture reads them.
          w.Width=width;w.Height=1000;w.ShowInTaskbar=false;w.Left=-10000;w.Top=-10000;w.WindowStartupLocation=WindowStartupLocation.Manual;w.Show();w.UpdateLayout();
          var content=(FrameworkElement)w.Content;
          Capture(content,Path.Combine(output,"RM-"+(en?"en":"sr")+"-"+width+".png"));
          if(width==760) {
            // At 760 pixels the brand action grid's second column must have collapsed to zero
            // width; any nonzero width fails the pass.
            var actions=(Grid)typeof(LiteWindow).GetField("brandActions",flags).GetValue(w);
            if(actions.ColumnDefinitions[1].Width.Value!=0) throw new Exception("Narrow layout did not stack actions.");
          }
          if(((Button)typeof(LiteWindow).GetField("reset",flags).GetValue(w)).IsEnabled) throw new InvalidDataException("DEMO must not enable a real reset.");
          // Each name is a click handler that RenderModal expects to open a window owned by w;
          // each dialog is closed before the next handler is called.
          if(width==1020) foreach(var method in new[]{"ComputerLicenseClick","ProductTestsClick","ProductCleaningClick","DoctorClick","CapabilitiesClick","ServiceCenterClick","PurchaseCenterClick","ModelsClick","ActivateClick","PaperTestsClick","PaperCleaningGuideClick"}) RenderModal(w,method,output,en,flags);
          if(width==1020) CheckQueueChoice(w,output,en);
          w.Close();
        }
        // These three checks run once, after the language and width loop, with their own windows
        // and data folders.
        CheckResetAssistance(root,output);
        CheckDirectNozzleUi(root,output);
        CheckRequestSharing(root,output);
        // Shutdown has to be called because of the explicit shutdown mode set above.
        app.Shutdown(); Console.WriteLine("PRODUCT_UI_PASS: Serbian/English, 1020/760px; queue selection and memory; reset prerequisites; synthetic sessions, no hardware."); return 0;
      } catch(Exception ex) { Console.Error.WriteLine(ex); return 1; }
    }
    /// <summary>
    /// For each language builds a window with false as its second argument and a READ_OK record
    /// whose counter 0018 is 63 with an expected value of 0. It then opens the purchase center and
    /// requires no write authorization and no .rmlicense file in the data folder.
    /// </summary>
    private static void CheckRequestSharing(string root,string output) {
      var flags=BindingFlags.Instance|BindingFlags.NonPublic;
      foreach(bool en in new[]{false,true}) {
        string data=Path.Combine(output,"rq-"+(en?"en":"sr")); Directory.CreateDirectory(data); Files.Atomic(Path.Combine(data,"language.txt"),en?"en":"sr");
        var w=new LiteWindow(root,false,data);
        var record=new SessionRecord{Id=Files.Stamp(),State="READ_OK",Model="L1110",Serial="SYNTHETIC-REQUEST-ONLY",EngineHash=new string('a',64),DatabaseHash=new string('b',64),Before=new Snapshot{Serial="SYNTHETIC-REQUEST-ONLY",State="IDLE",AtUtc=DateTime.UtcNow.ToString("o"),Values=new Dictionary<string,int>{{"0018",63}}},Expected=new Dictionary<string,int>{{"0018",0}}};
        // Only the record field is set here; unlike Run, neither RecordOutcome nor UpdateButtons
        // is called.
        typeof(LiteWindow).GetField("record",flags).SetValue(w,record);
        w.ShowInTaskbar=false;w.Left=-10000;w.Top=-10000;w.WindowStartupLocation=WindowStartupLocation.Manual;w.Show();
        RenderModal(w,"PurchaseCenterClick",output,en,flags);
        Require(!record.WriteAuthorized && Directory.GetFiles(data,"*.rmlicense",SearchOption.AllDirectories).Length==0,"request UI neither writes a printer nor activates a licence");
        w.Close();
      }
    }
    /// <summary>
    /// The label serves as the failure message and as the progress line, so each passing assertion
    /// leaves a PASS line in the console output.
    /// </summary>
    private static void Require(bool condition,string label) { if(!condition) throw new InvalidDataException(label); Console.WriteLine("PASS interaction: "+label); }
    /// <summary>
    /// Three synthetic queues, two for the L3150 and one for the L310; the dialog must at first
    /// list only the two matching queues and select neither of them.
    /// </summary>
    private static void CheckQueueChoice(Window owner,string output,bool en) {
      var record=new SessionRecord{Model="L3150",Serial="SYNTHETIC-USB-A",Device=new DeviceInfo{UsbPath="SYNTHETIC-PATH-A"}};
      var queues=new List<PrintQueueInfo>{new PrintQueueInfo{Name="EPSON L3150 Series",Port="USB001",Driver="EPSON L3150",ObjectPath="SYNTHETIC-Q1"},new PrintQueueInfo{Name="EPSON L3150 Series (Copy 1)",Port="USB002",Driver="EPSON L3150",ObjectPath="SYNTHETIC-Q2"},new PrintQueueInfo{Name="EPSON L310 Series",Port="USB003",Driver="EPSON L310",ObjectPath="SYNTHETIC-Q3"}};
      var picker=new QueueChoiceDialog(owner,queues,record,null,en){ShowInTaskbar=false};
      Exception failure=null;
      // The checks run in Loaded because ShowDialog blocks until the dialog closes; an exception
      // is stored and the dialog closed, so ShowDialog returns and the stored failure is rethrown
      // afterwards.
      picker.Loaded+=(s,e)=>{try{
        Require(picker.Choices.Items.Count==2&&picker.Choices.SelectedItem==null&&!picker.Use.IsEnabled,"matching copies filtered without choosing a port");
        // Index 1 of the filtered list is the Copy 1 queue, so the selection text must name port
        // USB002.
        picker.Choices.SelectedIndex=1;picker.UpdateLayout();Require(picker.Use.IsEnabled&&picker.Selection.Text.Contains("USB002"),"selection enables confirmation and shows exact port");
        Capture((FrameworkElement)picker.Content,Path.Combine(output,"QueueChoice-"+(en?"en":"sr")+".png"));
        picker.Choices.SelectedItem=null;Require(!picker.Use.IsEnabled,"cleared queue disables confirmation");
        // ShowAll adds the L310 queue, raising the count from 2 to 3.
        picker.ShowAll.IsChecked=true;Require(picker.Choices.Items.Count==3,"other models remain available by explicit choice");
        // Raising Click on Use confirms queues[1]; the dialog is then expected to close with a
        // true result.
        picker.Choices.SelectedItem=queues[1];picker.Use.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      }catch(Exception exception){failure=exception;picker.Close();}};
      var accepted=picker.ShowDialog(); if(failure!=null) throw failure;
      Require(accepted==true&&picker.SelectedQueue==queues[1],"confirm returns chosen copy only");
      // Each following case changes one input from the remembered serial A, path A and port
      // USB002, and restores it before the next, except the final USB path change.
      var memory=new QueueChoiceMemory(); memory.Remember(record,queues[1]);
      Require(memory.Find(record,queues)==queues[1],"same USB serial and unchanged queue are reused");
      record.Serial="SYNTHETIC-USB-B"; Require(memory.Find(record,queues)==null,"another physical serial never inherits queue selection");
      record.Serial="SYNTHETIC-USB-A"; queues[1].Port="USB099"; Require(memory.Find(record,queues)==null,"changed queue port invalidates remembered selection");
      // Listing queues[1] twice gives two candidates with the same identity, and Find must then
      // return null rather than either one.
      queues[1].Port="USB002"; Require(memory.Find(record,queues.Concat(new[]{queues[1]}))==null,"ambiguous queue identity is not reused");
      memory.Remember(record,queues[1]); record.Device.UsbPath="SYNTHETIC-PATH-B"; Require(memory.Find(record,queues)==null,"changed USB path requires a new choice");
    }
    private static void CheckResetAssistance(string root,string output) {
      // An eight-character random suffix gives each run a new data folder, so the license file
      // count at the end sees only files from this check.
      var flags=BindingFlags.Instance|BindingFlags.NonPublic; string data=Path.Combine(output,"ra-"+Guid.NewGuid().ToString("N").Substring(0,8));
      var w=new LiteWindow(root,false,data){ShowInTaskbar=false,Left=-10000,Top=-10000,WindowStartupLocation=WindowStartupLocation.Manual};
      // Counter 0034 reads 3 and 0036 reads 94, against expected values of 0 and 94, so only 0034
      // still needs a reset.
      var record=new SessionRecord{Model="L3150",Serial="SYNTHETIC-NO-HARDWARE",State="READ_OK",Demo=false,Device=new DeviceInfo{Model="L3150",UsbPath="SYNTHETIC",Allowed=true},
        Before=new Snapshot{Serial="SYNTHETIC-NO-HARDWARE",State="IDLE",AtUtc=DateTime.UtcNow.ToString("o"),Values=new Dictionary<string,int>{{"0034",3},{"0036",94}}},Expected=new Dictionary<string,int>{{"0034",0},{"0036",94}}};
      typeof(LiteWindow).GetField("record",flags).SetValue(w,record); typeof(LiteWindow).GetMethod("UpdateButtons",flags).Invoke(w,null); w.Show(); w.UpdateLayout();
      var reset=(Button)typeof(LiteWindow).GetField("reset",flags).GetValue(w);
      // The reset button stays enabled while activation is missing, so a click can explain why;
      // ResetBlockReason must report ACTIVATION.
      Require(reset.IsEnabled,"reset tile can explain missing activation");
      Require((string)typeof(LiteWindow).GetMethod("ResetBlockReason",flags).Invoke(w,null)=="ACTIVATION","missing activation is explained before write flow");
      // Busy false and Ticket 0 on the window's gate show that the explanation dialog started no
      // operation.
      RenderModal(w,"ResetClick",output,false,flags); var gate=(LiteOperationGate)typeof(LiteWindow).GetField("gate",flags).GetValue(w);
      Require(!gate.Busy && gate.Ticket==0 && !record.WriteAuthorized,"activation explanation starts no device operation");
      // With 0034 at 0 both values match the expected 0 and 94 exactly; 94 is 0x5E, the nonzero
      // target named on the next case.
      record.Before.Values["0034"]=0; Require(LitePolicy.AlreadyAtResetValues(record),"complete expected bytes including nonzero targets are recognized");
      RenderModal(w,"ResetClick",output,false,flags); Require(gate.Ticket==0 && !record.WriteAuthorized,"already-reset explanation starts no device operation");
      // Each of the next three cases breaks one condition: 0036 at 0 no longer matches 94, an
      // error state is set, and then 0036 is removed.
      record.Before.Values["0036"]=0; Require(!LitePolicy.AlreadyAtResetValues(record),"all zero is not accepted when profile expects 5E");
      record.Before.Values["0036"]=94; record.Before.State="ERROR | ERROR: SERVICE REQUEST (0x10)"; Require(!LitePolicy.AlreadyAtResetValues(record),"service error cannot be described as an already healthy reset");
      record.Before.State="IDLE"; record.Before.Values.Remove("0036"); Require(!LitePolicy.AlreadyAtResetValues(record),"partial counter data cannot suppress a needed reset");
      // An 11-minute-old read gives STALE; by this point the state is back to IDLE and 0036 is
      // still missing.
      record.Before.AtUtc=DateTime.UtcNow.AddMinutes(-11).ToString("o"); Require((string)typeof(LiteWindow).GetMethod("ResetBlockReason",flags).Invoke(w,null)=="STALE","expired read offers a fresh read rather than a silent button");
      // The read is still 11 minutes old here, yet the result is STATE, so a BLOCKED record with
      // an error state is reported before staleness.
      record.State="BLOCKED"; record.Before.State="ERROR | ERROR: UNKNOWN ERROR (0x58)"; Require((string)typeof(LiteWindow).GetMethod("ResetBlockReason",flags).Invoke(w,null)=="STATE","unknown hardware error explains state rather than requesting another read");
      RenderModal(w,"ResetClick",output,false,flags); Require(gate.Ticket==0 && !record.WriteAuthorized,"blocked-state explanation never authorizes a reset");
      Require(Directory.GetFiles(data,"*.rmlicense",SearchOption.AllDirectories).Length==0,"UI tests did not issue or import a license"); w.Close();
    }
    /// <summary>
    /// Opens the product tests with a fully described synthetic device, so RenderModal's
    /// ProductTestsClick branch compares the direct nozzle button with this window's demo flag and
    /// the session.
    /// </summary>
    private static void CheckDirectNozzleUi(string root,string output) {
      var flags=BindingFlags.Instance|BindingFlags.NonPublic; var w=new LiteWindow(root,false,Path.Combine(output,"nc")){ShowInTaskbar=false,Left=-10000,Top=-10000,WindowStartupLocation=WindowStartupLocation.Manual};
      var record=new SessionRecord{State="READ_OK",Model="L3150",Serial="SYNTHETIC-NO-HARDWARE",Device=new DeviceInfo{Model="L3150",RawModel="L3150 Series",ClassName="USBPRINT mi_01",Allowed=true,Index=1,UsbPath="\\\\?\\usb#vid_04b8&pid_1143&mi_01#SYNTHETIC"}};
      typeof(LiteWindow).GetField("record",flags).SetValue(w,record); w.Show(); w.UpdateLayout(); RenderModal(w,"ProductTestsClick",output,false,flags); w.Close();
    }
    /// <summary>
    /// The timer must be running before the handler is called, because the handler does not return
    /// while its modal dialog is open.
    /// </summary>
    private static void RenderModal(LiteWindow owner,string method,string output,bool english,BindingFlags flags) {
      bool observed=false; Exception failure=null;
      var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)}; int ticks=0;
      // Polls every 100 ms for a window owned by owner and records a TimeoutException after 80
      // empty ticks, about eight seconds.
      timer.Tick+=(s,e)=>{ var window=System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>x.Owner==owner); if(window==null) { if(++ticks>80){timer.Stop();failure=new TimeoutException(method);} return; } timer.Stop(); observed=true;
        try { window.UpdateLayout();
          // In the license dialog every button of any kind must be disabled, not only the named
          // ones.
          if(method=="ComputerLicenseClick" && Descendants<Button>(window).Any(b=>b.IsEnabled)) throw new Exception("DEMO license actions must be disabled.");
          // The button must be enabled exactly when DirectNozzle reports hardware validation and
          // CanOffer accepts this record and demo flag, so both enabled and disabled states are
          // checked.
          if(method=="ProductTestsClick"){var direct=Descendants<Button>(window).Single(b=>AutomationProperties.GetAutomationId(b)=="RmDirectNozzle"); bool demo=(bool)typeof(LiteWindow).GetField("demo",flags).GetValue(owner); var session=(SessionRecord)typeof(LiteWindow).GetField("record",flags).GetValue(owner); Require(direct.IsEnabled==(DirectNozzle.HardwareValidated&&DirectNozzle.CanOffer(session,demo)),"direct nozzle button follows hardware validation, model and DEMO restrictions");}
          if(method=="PaperCleaningGuideClick"){var driver=Descendants<Button>(window).Single(b=>AutomationProperties.GetAutomationId(b)=="RmPaperCleaningDriver");Require(!driver.IsEnabled,"cleaning guide cannot start a driver in demo / unsupported model");}
          // The count text starts at 3, and the run button stays disabled for 0, 11, bad and even
          // the in-range 10 before the text is restored.
          if(method=="PaperTestsClick") { var run=Descendants<Button>(window).Single(b=>AutomationProperties.GetAutomationId(b)=="RmPaperRun"); var text=Descendants<TextBox>(window).Single(); var choice=Descendants<ComboBox>(window).Single(); Require(choice.Items.Count==2 && choice.SelectedIndex==0,"blank and test choices; blank default"); Require(text.Text=="3" && !run.IsEnabled,"paper defaults to 3 and cannot send in demo"); foreach(var invalid in new[]{"0","11","bad","10"}){text.Text=invalid;Require(!run.IsEnabled,"demo paper remains disabled");} text.Text="3";}
          // Selecting index 1 of the two cleaning choices, the power cleaning, makes the capture
          // below show that choice.
          if(method=="ProductCleaningClick"){var pending=Descendants<Button>(window).Single(b=>AutomationProperties.GetAutomationId(b)=="RmDirectCleaningPending");Require(!pending.IsEnabled,"unvalidated direct cleaning cannot start");var selector=Descendants<ComboBox>(window).Single();Require(selector.Items.Count==2,"standard and power cleaning have separate choices");selector.SelectedIndex=1;window.UpdateLayout();
          }
          if(method=="DoctorClick") Descendants<ComboBox>(window).First().SelectedIndex=0;
          if(method=="ServiceCenterClick") {
            var tabs=Descendants<TabControl>(window).Single();
            Require(tabs.Items.Count==4,"service center groups counters, information, cleaning and tests");
            for(int index=0;index<tabs.Items.Count;index++) {
              tabs.SelectedIndex=index; window.UpdateLayout();
              // On each of the four tabs, any button carrying one of these automation ids must be
              // disabled; buttons with other ids are ignored.
              foreach(var button in Descendants<Button>(window)) {var id=AutomationProperties.GetAutomationId(button); if(new[]{"RmCenterReset","RmCenterRead","RmCenterVerify","RmCenterNozzle","RmCenterDriver","RmCenterPage","RmCenterPaper"}.Contains(id)) Require(!button.IsEnabled,"demo service action disabled: "+id);}
              Capture((FrameworkElement)window.Content,Path.Combine(output,"ServiceCenter-"+index+"-"+(english?"en":"sr")+".png"));
            }
            tabs.SelectedIndex=0; window.UpdateLayout();
          }
          if(method=="PurchaseCenterClick") {
            bool demo=(bool)typeof(LiteWindow).GetField("demo",flags).GetValue(owner);
            if(demo) {
              foreach(var button in Descendants<Button>(window))
                if(AutomationProperties.GetAutomationId(button).StartsWith("RmPurchase")) Require(!button.IsEnabled,"demo purchase does not import or issue activation");
            } else {
              var plan=Descendants<ComboBox>(window).Single(); var request=Descendants<TextBox>(window).Single(x=>AutomationProperties.GetAutomationId(x)=="RmRequestMessage"); var copy=Descendants<Button>(window).Single(x=>AutomationProperties.GetAutomationId(x)=="RmPurchaseCopy");
              // The request for plan 0 is parsed once here and compared with == after cycling
              // through all three plans.
              var expectedRequest=RequestExchange.Parse(request.Text);
              // Index 0 must parse as an OrderRequest bound to the synthetic serial, index 1 as a
              // MONTHLY and index 2 as a PERPETUAL license request.
              for(int index=0;index<3;index++) {
                plan.SelectedIndex=index; window.UpdateLayout();
                // An empty request text fails with the summary text, which shows why no request
                // was built.
                if(string.IsNullOrEmpty(request.Text)) throw new InvalidDataException("Request UI: "+Descendants<TextBlock>(window).Single(x=>AutomationProperties.GetAutomationId(x)=="RmRequestSummary").Text);
                var copied=RequestExchange.Parse(request.Text);
                Require(copy.IsEnabled && request.IsReadOnly,"ready-to-copy request for each licence plan");
                if(index==0) Require(Json.Read<OrderRequest>(copied).Serial=="SYNTHETIC-REQUEST-ONLY","screen request bound to selected printer");
                else Require(Json.Read<ComputerLicenseRequest>(copied).Plan==(index==1?"MONTHLY":"PERPETUAL"),"plan selection updates the copied request");
                Capture((FrameworkElement)window.Content,Path.Combine(output,"Request-ready-"+index+"-"+(english?"en":"sr")+".png"));
              }
              plan.SelectedIndex=0; window.UpdateLayout(); Require(RequestExchange.Parse(request.Text)==expectedRequest,"return to one reset reuses the same request");
            }
          }
          // A search with no match must empty the list, and L5290 must find at least one fixture
          // profile.
          if(method=="ModelsClick") { var search=Descendants<TextBox>(window).Single(); search.Text="NO-SUCH-MODEL"; window.UpdateLayout(); Require(Descendants<ListBox>(window).Single().Items.Count==0,"model search can return no matches"); search.Text="L5290"; window.UpdateLayout(); Require(Descendants<ListBox>(window).Single().Items.Count>0,"local model search finds fixture profile"); }
          // Every modal gets a screenshot named after its handler and language; the finally block
          // closes the window so the blocked handler returns.
          var content=(FrameworkElement)window.Content; content.UpdateLayout(); Capture(content,Path.Combine(output,method+"-"+(english?"en":"sr")+".png"));
        } catch(Exception caught) { failure=caught; } finally { window.Close(); } };
      timer.Start();
      // Each handler is called with the owner as sender and a fresh RoutedEventArgs, matching a
      // normal click handler signature.
      typeof(LiteWindow).GetMethod(method,flags).Invoke(owner,new object[]{owner,new RoutedEventArgs()});
      // Throws when no owned window ever appeared or when any check inside the tick failed, with
      // that failure as the inner exception.
      if(!observed || failure!=null) throw new InvalidDataException("Product modal check failed: "+method,failure);
    }
    private static void Capture(FrameworkElement content,string path) {
      // The size includes the margins and is rounded up, so 759.2 wide with no margin gives 760
      // pixels.
      int width=(int)Math.Ceiling(content.ActualWidth+content.Margin.Left+content.Margin.Right),height=(int)Math.Ceiling(content.ActualHeight+content.Margin.Top+content.Margin.Bottom);
      // A dimension under 100 pixels means the layout was never measured, so capturing it would
      // yield an empty image.
      if(width<100||height<100)throw new Exception("Empty layout");
      // A transparent root is given a white background on the live control itself, which also
      // stays on the control after the capture.
      if(content is Panel panel && panel.Background==null) panel.Background=Brushes.White;
      if(content is Control control && control.Background==null) control.Background=Brushes.White;
      // A white rectangle is drawn first, so areas the content leaves transparent come out white
      // in the PNG.
      var visual=new DrawingVisual(); using(var r=visual.RenderOpen()) r.DrawRectangle(Brushes.White,null,new Rect(0,0,width,height));
      // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the computed
      // width and height.
      var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Render(content);
      var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var stream=File.Create(path))encoder.Save(stream);
    }
    // Traverses the WPF visual tree one child at a time.
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T:DependencyObject {
      // Depth-first in child order: the root itself is yielded first when it matches, so callers
      // using Single also assert that exactly one matching control is realized.
      if(root is T selected) yield return selected;
      for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)
        foreach(var child in Descendants<T>(VisualTreeHelper.GetChild(root,index))) yield return child;
    }
  }
}
