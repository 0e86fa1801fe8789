using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxdaDor
{
 // The window's state, layout and the helpers its partial files share.
 public sealed partial class LiteWindow:Window
 {
  const string CleaningRunTag="CLEANING_RUN",NozzleCheckTag="NOZZLE_CHECK",PaperCountTag="RM.PaperSheetCount",PaperValidationTag="RM.PaperValidation",NozzleDisclosureTag="RM.NozzleDisclosure",PaperFeedTestTag="PAPER_FEED_TEST",PaperFeedTag="PAPER_FEED";
  readonly LiteOperationGate gate=new LiteOperationGate();
  readonly Service service;readonly string root;readonly bool demo;
  SessionRecord record;PaidGrant grant;bool english,changing,closing;
  readonly QueueChoiceMemory queueChoice=new QueueChoiceMemory();
  OperationResultView semantic;string detail,phaseSr="Spremno",phaseEn="Ready",outcomeSr="",outcomeEn="";
  readonly Stopwatch watch=new Stopwatch();readonly DispatcherTimer clock,motion;
  readonly List<Button> disabledWhileBusy=new List<Button>();readonly List<Action> translations=new List<Action>();
  SessionRecord simpleLatestRead,simpleResumedSession,simpleCompleted,simpleLastVerified;
  ComboBox devices,language;
  Button discover,read,reset,verify,activate,order,export,simpleRead,simpleRefresh,simpleRequest,simpleContinue,simpleInfoPrint,simpleClean,simpleFlush;
  TextBlock phase,time,result,counter,identity,state,resetHelp,simpleDeviceDetails,simpleThirdTitle,simpleRestartTitle,simpleRestartHint;
  ProgressBar progress;CheckBox reduced;StackPanel simpleMeters,simpleMonitor;Grid brandActions;Border simpleRestart;

  public LiteWindow(string root,bool demo):this(root,demo,null){}
  public LiteWindow(string root,bool demo,string dataRoot)
  {
   this.root=root;this.demo=demo;
   service=new Service(root,demo,OnProgress,dataRoot);
   var saved=SettingPath("language.txt");english=File.Exists(saved)&&File.ReadAllText(saved).Trim()=="en";I18n.Language=english?"en":"sr";
   BrandTheme.Install(this);
   Title="RM Reset Lite · GARMEREL Reset & Clean 1.7.5"+(demo?" · DEMO":"");
   Width=1020;Height=900;MinWidth=440;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterScreen;
   FontFamily=new FontFamily("Segoe UI");FontSize=14;Background=Color("#F2F6FC");Foreground=Color("#17263D");
   clock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};clock.Tick+=ClockTick;
   motion=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};motion.Tick+=MotionTick;motion.Start();
   Content=BuildLayout();foreach(var change in translations)change();
   Closing+=WindowClosing;Closed+=WindowClosed;Closed+=(s,e)=>motion.Stop();
   SizeChanged+=(s,e)=>StackActions(ActualWidth<900);StateChanged+=(s,e)=>RefreshMotion();
   Loaded+=(s,e)=>{CheckPending();Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{if(!closing)SimpleStartupList();}));};
   reduced.IsChecked=File.Exists(SettingPath("reduced-motion.txt"))&&File.ReadAllText(SettingPath("reduced-motion.txt")).Trim()=="1";
   reduced.Checked+=SaveMotionChanged;reduced.Unchecked+=SaveMotionChanged;
   RenderRecord();RenderOutcome();UpdateButtons();RefreshMotion();
  }

  UIElement BuildLayout()
  {
   var dock=new DockPanel();
   var header=new DockPanel{Background=Color("#173555"),LastChildFill=false};DockPanel.SetDock(header,Dock.Top);dock.Children.Add(header);
   var brand=new StackPanel{Margin=new Thickness(24,14,12,14)};
   brand.Children.Add(new TextBlock{Text="GARMEREL Reset & Clean 1.7.5",FontSize=21,FontWeight=FontWeights.Bold,Foreground=Brushes.White});
   var tagline=Label("Epson USB brojači otpadnog mastila","Epson USB waste-ink counters",12);tagline.Foreground=Color("#BAD0E5");tagline.Margin=new Thickness(0);brand.Children.Add(tagline);
   header.Children.Add(brand);
   if(demo)header.Children.Add(BrandPill("DEMO — bez uređaja","DEMO — no device","#FFF0CC","#713C08"));
   var settings=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,24,0)};DockPanel.SetDock(settings,Dock.Right);
   reduced=new CheckBox{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,14,0),Content=Label("Manje animacije","Reduced motion",12)};((TextBlock)reduced.Content).Foreground=Brushes.White;((TextBlock)reduced.Content).Margin=new Thickness(0);
   AutomationProperties.SetAutomationId(reduced,"RmReducedMotion");settings.Children.Add(reduced);
   language=new ComboBox{Width=110,VerticalAlignment=VerticalAlignment.Center};language.Items.Add("Srpski");language.Items.Add("English");language.SelectedIndex=english?1:0;language.SelectionChanged+=LanguageChanged;
   AutomationProperties.SetAutomationId(language,"RmLanguage");settings.Children.Add(language);
   header.Children.Add(settings);
   DockPanel.SetDock(BuildSimpleRestartBanner(),Dock.Top);dock.Children.Add(simpleRestart);

   var page=new StackPanel{Margin=new Thickness(24,16,24,24)};
   var steps=new StackPanel();
   var heading=Label("Reset brojača u tri koraka","Reset counters in three steps",22);heading.Foreground=Color("#163A70");steps.Children.Add(heading);
   var chooser=new DockPanel{Margin=new Thickness(0,4,0,10)};
   simpleRefresh=SimpleButton("Pronađi USB štampače","Find USB printers","RmSimpleRefresh",SimpleRefreshClick);simpleRefresh.Margin=new Thickness(8,0,0,0);DockPanel.SetDock(simpleRefresh,Dock.Right);chooser.Children.Add(simpleRefresh);
   devices=new ComboBox{MinHeight=38,VerticalContentAlignment=VerticalAlignment.Center};AutomationProperties.SetAutomationId(devices,"RmDevices");
   var caption=new FrameworkElementFactory(typeof(TextBlock));caption.SetBinding(TextBlock.TextProperty,new Binding{Converter=new SimpleUsbCaption()});devices.ItemTemplate=new DataTemplate{VisualTree=caption};
   devices.SelectionChanged+=DeviceChanged;chooser.Children.Add(devices);steps.Children.Add(chooser);
   var row=new UniformGrid{Columns=3};
   simpleRead=SimpleButton("1. Očitaj štampač","1. Read printer","RmSimpleRead",(s,e)=>{if(devices.SelectedItem is DeviceInfo)Read(s,e);else SimpleRefreshClick(s,e);});
   simpleRequest=SimpleButton("2. Zatraži kod","2. Request a code","RmSimpleRequest",SimpleRequestClick);
   simpleThirdTitle=new TextBlock{FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
   simpleContinue=new Button{Content=simpleThirdTitle,Padding=new Thickness(14,12,14,12),Margin=new Thickness(0,0,8,8),MinHeight=52};simpleContinue.Click+=SimpleContinueClick;AutomationProperties.SetAutomationId(simpleContinue,"RmSimpleContinue");
   foreach(var b in new[]{simpleRead,simpleRequest,simpleContinue})row.Children.Add(b);steps.Children.Add(row);
   var extra=new UniformGrid{Columns=3};
   simpleInfoPrint=SimpleButton("Test i info strana","Test and info page","RmSimpleInfoPrint",SimpleInfoPrintClick);
   simpleClean=SimpleButton("Čišćenje glave","Head cleaning","RmSimpleClean",(s,e)=>SimpleMaintenanceClick(false));
   simpleFlush=SimpleButton("Ispiranje mastila","Ink flushing","RmSimpleFlush",(s,e)=>SimpleMaintenanceClick(true));
   foreach(var b in new[]{simpleInfoPrint,simpleClean,simpleFlush})extra.Children.Add(b);steps.Children.Add(extra);
   page.Children.Add(BrandCard(steps,"#FFFFFF"));

   var monitor=new Grid();monitor.ColumnDefinitions.Add(new ColumnDefinition());monitor.ColumnDefinitions.Add(new ColumnDefinition());
   var device=new StackPanel();Grid.SetColumnSpan(device,2);
   identity=SimpleText("",20,"#FFFFFF");identity.FontWeight=FontWeights.Bold;state=SimpleText("",14,"#BAD0E5");simpleDeviceDetails=SimpleText("",12,"#DCE7F3");
   device.Children.Add(identity);device.Children.Add(state);device.Children.Add(simpleDeviceDetails);
   var dark=BrandCard(device,"#173555");
   simpleMeters=new StackPanel{Margin=new Thickness(0,0,6,0)};simpleMonitor=new StackPanel{Margin=new Thickness(6,0,0,0)};
   var meters=BrandCard(simpleMeters,"#FFFFFF");var inks=BrandCard(simpleMonitor,"#FFFFFF");Grid.SetColumn(inks,1);
   monitor.RowDefinitions.Add(new RowDefinition());monitor.RowDefinitions.Add(new RowDefinition());Grid.SetRow(meters,1);Grid.SetRow(inks,1);
   monitor.Children.Add(dark);monitor.Children.Add(meters);monitor.Children.Add(inks);page.Children.Add(monitor);

   var status=new StackPanel();
   var line=new DockPanel();time=SimpleText("00:00",13,"#52647B");DockPanel.SetDock(time,Dock.Right);line.Children.Add(time);
   phase=SimpleText("",15,"#163A70");phase.FontWeight=FontWeights.SemiBold;line.Children.Add(phase);status.Children.Add(line);
   progress=new ProgressBar{Height=6,Margin=new Thickness(0,4,0,10),Maximum=100};status.Children.Add(progress);
   result=SimpleText("",14,"#17263D");AutomationProperties.SetAutomationId(result,"RmResult");status.Children.Add(result);
   counter=SimpleText("",13,"#405572");status.Children.Add(counter);
   page.Children.Add(BrandCard(status,"#FFFFFF"));

   brandActions=new Grid();brandActions.ColumnDefinitions.Add(new ColumnDefinition());brandActions.ColumnDefinitions.Add(new ColumnDefinition());
   discover=BrandAction("Pronađi USB","Find USB","Epson USBPRINT uređaji","Epson USBPRINT devices","Korak 1","Step 1","M3,5 L21,5 21,15 3,15 Z M8,19 L16,19 M12,15 L12,19","#2B659D","#EAF2FC",DiscoverClick);
   read=BrandAction("Očitaj stanje","Read status","Status, brojači i plan bez upisa","Status, counters and plan without writing","Bez upisa","No write","M4,4 L20,4 20,20 4,20 Z M8,9 L16,9 M8,13 L16,13 M8,17 L12,17","#07847C","#E6F5F2",ReadClick);
   reset=BrandAction("Reset brojača","Reset counters","","","Uz aktivaciju","With activation","M12,3 A9,9 0 1 1 3,12 M3,5 L3,12 10,12","#C2562D","#FDEEE7",ResetClick);
   verify=BrandAction("Proveri posle restarta","Verify after restart","Isti serijski broj i brojači","Same serial and counters","Korak 3","Step 3","M4,12 L10,18 20,6","#2B659D","#EAF2FC",VerifyClick);
   activate=BrandAction("Učitaj aktivaciju","Import activation","RM1 kod ili .rmlicense","RM1 code or .rmlicense","Licenca","Licence","M9,13 A4,4 0 1 1 9,5 A4,4 0 0 1 9,13 Z M12,11 L21,20 M17,16 L19,14","#6B4FB0","#F0ECFA",ActivateClick);
   order=BrandAction("Zahtev za aktivaciju","Activation request","Jedan reset za očitani uređaj","One reset for the read device","Kupovina","Purchase","M3,6 L21,6 21,18 3,18 Z M3,7 L12,13 21,7","#B96A09","#FFF4E0",OrderClick);
   foreach(var tile in new[]{discover,read,reset,verify,activate,order})brandActions.Children.Add(tile);
   page.Children.Add(brandActions);StackActions(false);

   var utilities=new WrapPanel{Margin=new Thickness(0,6,0,0)};
   export=BrandUtility("Izvezi izveštaj","Export report","export",ExportClick);
   foreach(var b in new[]{export,BrandUtility("Servisni panel","Service panel","archive",ServiceCenterClick),BrandUtility("Provere i testovi","Checks and tests","log",PrintClick),BrandUtility("Čišćenje","Cleaning","archive",CleaningClick),
    BrandUtility("Mogućnosti","Features","key",CapabilitiesClick),BrandUtility("Istorija","History","history",(s,e)=>ShowHistory()),BrandUtility("Tehnički zapis","Technical log","log",(s,e)=>ShowLog()),
    BrandUtility("Modeli u bazi","Database models","archive",ModelsClick),BrandUtility("Windows red","Windows queue","request",ChooseWindowsQueueClick),BrandUtility("Učitaj EWR ZIP","Import EWR ZIP","archive",EngineClick),BrandUtility("Kontakt","Contact","support",(s,e)=>Contact())})
    utilities.Children.Add(b);
   page.Children.Add(utilities);
   dock.Children.Add(new ScrollViewer{Content=page,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
   return dock;
  }

  Button SimpleButton(string sr,string en,string id,RoutedEventHandler click)
  {
   var text=Label(sr,en,14);text.Margin=new Thickness(0);text.FontWeight=FontWeights.SemiBold;
   var b=new Button{Content=text,Padding=new Thickness(14,12,14,12),Margin=new Thickness(0,0,8,8),MinHeight=52,HorizontalContentAlignment=HorizontalAlignment.Left};
   AutomationProperties.SetAutomationId(b,id);b.Click+=click;translations.Add(delegate{AutomationProperties.SetName(b,T(sr,en));});return b;
  }

  void StackActions(bool narrow)
  {
   if(brandActions==null)return;
   brandActions.ColumnDefinitions[1].Width=narrow?new GridLength(0):new GridLength(1,GridUnitType.Star);
   int count=brandActions.Children.Count,rows=narrow?count:(count+1)/2;
   while(brandActions.RowDefinitions.Count<rows)brandActions.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   while(brandActions.RowDefinitions.Count>rows)brandActions.RowDefinitions.RemoveAt(rows);
   for(int i=0;i<count;i++){var tile=(FrameworkElement)brandActions.Children[i];Grid.SetRow(tile,narrow?i:i/2);Grid.SetColumn(tile,narrow?0:i%2);tile.Margin=new Thickness(0,0,narrow||i%2==1?0:8,8);}
  }

  void LanguageChanged(object s,SelectionChangedEventArgs e)
  {
   english=language.SelectedIndex==1;I18n.Language=english?"en":"sr";
   try{Files.Atomic(SettingPath("language.txt"),english?"en":"sr");}catch(Exception ex){Notice("Jezik nije sačuvan.","Language was not saved.",ex.Message);}
   foreach(var change in translations)change();
   RenderRecord();RenderOutcome();UpdateButtons();
  }

  void DeviceChanged(object s,SelectionChangedEventArgs e)
  {
   if(changing)return;
   bool switched=record!=null;record=null;grant=null;simpleResumedSession=null;simpleLatestRead=null;
   RenderRecord();UpdateButtons();
   var d=devices.SelectedItem as DeviceInfo;if(switched&&d!=null&&d.Allowed)Read(s,e);
  }

  string T(string sr,string en){return english?en:sr;}
  void Notice(string sr,string en,string detail=null){outcomeSr=sr;outcomeEn=en;this.detail=detail;semantic=null;RenderOutcome();}
  Brush Color(string hex){return BrandTheme.Brush(hex);}
  TextBlock Label(string sr,string en,double size)
  {
   var t=new TextBlock{Text=T(sr,en),FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,6)};
   translations.Add(delegate{t.Text=T(sr,en);});return t;
  }
  TextBlock SimpleText(string text,double size,string hex){return new TextBlock{Text=text,FontSize=size,Foreground=Color(hex),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,6)};}
  string FormatTime(string utc){DateTime t;return DateTime.TryParse(utc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out t)?t.ToLocalTime().ToString("dd.MM.yyyy. HH:mm:ss",CultureInfo.InvariantCulture):(utc??"");}
  string SettingPath(string name){return Path.Combine(service.DataRoot,name);}
  string MatchSummary(int count){return T("Pronađeno modela: ","Models found: ")+count;}

  System.Windows.Shapes.Path AddendumIcon(string name,double size)
  {
   string data;
   switch(name)
   {
    case "wiper":data="M4,6 L20,6 M6,6 L6,10 18,10 18,6 M8,14 L8,20 M12,14 L12,20 M16,14 L16,20";break;
    case "ink":data="M12,3 C12,3 5,11 5,15 A7,7 0 0 0 19,15 C19,11 12,3 12,3 Z";break;
    case "advanced":data="M12,8 A4,4 0 1 1 12,16 A4,4 0 0 1 12,8 Z M12,2 L12,5 M12,19 L12,22 M2,12 L5,12 M19,12 L22,12";break;
    case "print":data="M6,9 L6,3 18,3 18,9 M4,9 L20,9 20,17 4,17 Z M7,14 L17,14 17,21 7,21 Z";break;
    case "nozzle":data="M4,4 L4,20 M9,4 L9,20 M14,4 L14,20 M19,4 L19,20";break;
    case "paper":data="M6,2 L15,2 19,6 19,22 6,22 Z M14,2 L14,7 19,7";break;
    default:throw new ArgumentOutOfRangeException("name");
   }
   return new System.Windows.Shapes.Path{Data=Geometry.Parse(data),Stroke=Color("#2B659D"),StrokeThickness=1.6,Width=size,Height=size,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,8,0),VerticalAlignment=VerticalAlignment.Center};
  }

  void RenderRecord()
  {
   var display=SimpleDisplayRecord;
   var shown=SimpleResumedPending&&simpleLatestRead!=null?simpleLatestRead.Before:display==null?null:display.After??display.Before;
   identity.Text=display==null?T("Štampač nije očitan","No printer read yet"):display.Model;
   if(shown==null||shown.Usages==null||shown.Usages.Count==0)counter.Text=T("Brojači nisu očitani.","Counters have not been read.");
   else counter.Text=string.Join(Environment.NewLine,shown.Usages.Select((u,i)=>T("Brojač ","Counter ")+(i+1)+": "+u.Usage+" · "+u.Detail));
   if(display!=null)counter.Text+=Environment.NewLine+I18n.M(Labels.State(display.State));
   RenderSimpleDevice();UpdateSimpleRestartBanner();
  }

  void RenderOutcome()
  {
   phase.Text=T(phaseSr,phaseEn);
   string text=semantic!=null?I18n.T(semantic.TitleKey)+Environment.NewLine+OperationResultText.Compose(semantic,I18n.T,I18n.M):T(outcomeSr,outcomeEn)+(string.IsNullOrEmpty(detail)?"":Environment.NewLine+I18n.M(detail));
   if(SimpleResumedPending)text=T("Sada je urađeno samo očitavanje; ono nije izvršilo reset.","Only a reading was performed now; it did not perform a reset.")+Environment.NewLine+text;
   result.Text=text;
  }

  void RefreshBrand()
  {
   phase.Text=T(phaseSr,phaseEn);
   progress.Visibility=gate.Busy?Visibility.Visible:Visibility.Hidden;
  }

  void UpdateSimple()
  {
   bool busy=gate.Busy,pending=SimplePending,licensed=record!=null&&(grant!=null||service.Commerce.ActiveComputer!=null);
   bool readOk=record!=null&&record.State=="READ_OK"&&record.Before!=null;
   simpleRead.IsEnabled=!busy;simpleRefresh.IsEnabled=!busy;
   simpleRequest.IsEnabled=!busy&&!demo&&readOk&&!licensed&&LitePolicy.Fresh(record,DateTime.UtcNow)&&Parser.ResetStateAllowed(record.Before.State);
   simpleRequest.ToolTip=pending?T("Prvo završi proveru u koraku 3.","Finish the verification in step 3 first."):T("Zahtev za kod za očitani štampač.","A code request for the read printer.");
   simpleContinue.IsEnabled=!busy&&!demo&&record!=null&&(record.State=="READ_OK"||pending);
   simpleThirdTitle.Text=pending?T("Proveri posle paljenja","Verify after power-on"):licensed?T("Potvrdi reset","Confirm reset"):T("Unesi kod","Enter code");
   simpleInfoPrint.IsEnabled=!busy&&InfoPage.CanCreate(SimpleDisplayRecord);
   simpleClean.IsEnabled=simpleFlush.IsEnabled=!busy&&!demo&&SimpleMaintenanceAllowed(SimpleDisplayRecord);
  }

  SessionRecord SimpleDisplayRecord{get{return record??simpleCompleted;}}
  bool SimplePending{get{return record!=null&&Labels.CanVerify(record.State);}}
  bool SimpleResumedPending{get{return SimplePending&&simpleResumedSession!=null&&record==simpleResumedSession;}}

  // The chosen interface stays chosen while present; without a choice only a sole allowed device is taken.
  internal static DeviceInfo SimpleChoose(List<DeviceInfo> found,DeviceInfo chosen)
  {
   var allowed=(found??new List<DeviceInfo>()).Where(d=>d!=null&&d.Allowed).ToList();
   if(chosen!=null)return allowed.FirstOrDefault(d=>string.Equals(d.UsbPath,chosen.UsbPath,StringComparison.OrdinalIgnoreCase)&&d.Index==chosen.Index);
   return allowed.Count==1?allowed[0]:null;
  }

  // A fresh reading of the same printer resumes its unverified reset instead of starting another.
  internal static SessionRecord SimpleResumePending(SessionRecord fresh,IEnumerable<SessionRecord> history)
  {
   if(fresh==null||fresh.State!="READ_OK")return fresh;
   return (history??new SessionRecord[0]).FirstOrDefault(r=>r!=null&&r!=fresh&&r.Model==fresh.Model&&r.Serial==fresh.Serial&&r.Demo==fresh.Demo&&Labels.CanVerify(r.State))??fresh;
  }

  void SimpleSetDevices(List<DeviceInfo> found,DeviceInfo chosen)
  {
   changing=true;devices.ItemsSource=found;devices.SelectedItem=SimpleChoose(found,chosen);changing=false;UpdateButtons();
  }

  void SimpleAcceptReading(SessionRecord fresh,IEnumerable<SessionRecord> history)
  {
   simpleLatestRead=fresh;record=SimpleResumePending(fresh,history);simpleResumedSession=record!=fresh?record:null;
  }

  void SimpleCompleteVerified()
  {
   if(record==null||(record.State!="VERIFIED"&&record.State!="VERIFIED_AFTER_UNCERTAIN"))return;
   simpleCompleted=simpleLastVerified=record;record=null;grant=null;simpleResumedSession=null;simpleLatestRead=null;
   changing=true;devices.ItemsSource=null;changing=false;
   RenderRecord();UpdateButtons();
  }

  void SimpleStartupList(){if(demo||File.Exists(service.Engine.Archive))Discover(null,null);}

  async void SimpleRefreshClick(object s,RoutedEventArgs e)
  {
   if(gate.Busy)return;
   if(!demo&&!File.Exists(service.Engine.Archive)){Discover(s,e);return;}
   await Work("Tražim USB uređaje…","Finding USB devices…",async()=>{var found=await Task.Run(()=>service.Discover());SimpleSetDevices(found,devices.SelectedItem as DeviceInfo);});
   // A fresh reading follows; SimpleAcceptReading resumes an unverified job of the same printer.
   if(devices.SelectedItem is DeviceInfo d&&d.Allowed){record=null;grant=null;Read(s,e);}
  }

  void SimpleRequestClick(object s,RoutedEventArgs e)
  {
   if(gate.Busy||demo||record==null)return;
   try{BuildSimpleRequestForm(RequestExchange.Prepare(service.Commerce,record,"SINGLE",Path.Combine(service.DataRoot,"request-share"))).ShowDialog();}
   catch(Exception ex){Notice("Zahtev nije pripremljen.","The request was not prepared.",ex.Message);}
  }

  void SimpleContinueClick(object s,RoutedEventArgs e)
  {
   if(SimplePending)VerifyAfterRestart();else if(record!=null&&(grant!=null||service.Commerce.ActiveComputer!=null))Reset();else EnterLicense();
  }

  void WindowsTestPageClick(object s,RoutedEventArgs e){TestPrint(s,e);}
  void ProductDriverClick(object s,RoutedEventArgs e){OpenDriverMaintenanceClick(s,e);}
  void OpenSimpleMaintenance(SessionRecord target,bool flushing){StartSimpleMaintenance(target,flushing);}
  void RunInfoPrint(SessionRecord target,InfoPageData data,int copies,bool reportOnly){StartPaperTest(target,data,copies,reportOnly);}
  async void RunPaperTests(int count,string mode,bool step){if(!gate.Busy)await Work("Test papira…","Paper test…",()=>PaperAsync(mode,step,count));}
  void ReadAfterRestart(){VerifyRecord();}
  void RunReset(string typed){service.Reset(record,true,typed,null);}
  Catalog LoadCatalog(){return service.Engine.LoadCatalog();}
  Task SearchModelsAsync(){UpdateAsync();return Task.FromResult(0);}

  // Plan choice and a copyable request; codes are imported through the activation handler.
  void ShowSimpleActivation(string plan)
  {
   var plans=new[]{"SINGLE","MONTHLY","PERPETUAL"};
   var w=Dialog(T("Aktivacija i kupovina","Activation and purchase"),640,640);var p=new StackPanel{Margin=new Thickness(22)};
   p.Children.Add(SimpleText(T("Izaberi licencu","Choose a licence"),22,"#163A70"));
   var choice=new ComboBox{MinHeight=36,Margin=new Thickness(0,0,0,12)};AutomationProperties.SetAutomationId(choice,"RmPurchasePlan");
   choice.Items.Add(T("Jedan reset za očitani štampač","One reset for the read printer"));choice.Items.Add(T("Mesečna licenca računara","Monthly computer licence"));choice.Items.Add(T("Trajna licenca računara","Perpetual computer licence"));p.Children.Add(choice);
   var summary=SimpleText("",13,"#52647B");AutomationProperties.SetAutomationId(summary,"RmRequestSummary");p.Children.Add(summary);
   var message=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(8)};AutomationProperties.SetAutomationId(message,"RmRequestMessage");p.Children.Add(message);
   var copy=FormButton(T("Kopiraj zahtev","Copy request"),true);AutomationProperties.SetAutomationId(copy,"RmPurchaseCopy");
   copy.Click+=(s,a)=>{try{Clipboard.SetText(message.Text);summary.Text=T("Kopirano. Pošalji ceo tekst prodavcu.","Copied. Send the complete text to the seller.");}catch(Exception ex){summary.Text=ex.Message;}};p.Children.Add(copy);
   var import=FormButton(T("Unesi dobijeni kod","Enter the received code"),false);AutomationProperties.SetAutomationId(import,"RmPurchaseImport");import.IsEnabled=!demo;
   import.Click+=(s,a)=>{w.Close();ActivateClick(s,a);};p.Children.Add(import);
   p.Children.Add(SimpleText(T("Zahtev ne pokreće reset i ne potvrđuje uplatu. Kod stiže posle dogovora sa prodavcem.","A request neither starts a reset nor confirms payment. The code arrives after agreement with the seller."),12,"#52647B"));
   choice.SelectionChanged+=(s,a)=>
   {
    try{var json=RequestExchange.Prepare(service.Commerce,record,plans[choice.SelectedIndex],Path.Combine(service.DataRoot,"request-share"));message.Text=RequestExchange.Message(json,english);summary.Text=RequestExchange.Summary(json,english);copy.IsEnabled=true;}
    catch(Exception ex){message.Text="";summary.Text=demo?T("DEMO — zahtev za licencu nije dostupan.","DEMO — licence requests are unavailable."):I18n.M(ex.Message);copy.IsEnabled=false;}
   };
   choice.SelectedIndex=Math.Max(0,Array.IndexOf(plans,plan));
   w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};w.ShowDialog();
  }

  void DoctorClick(object s,RoutedEventArgs e)
  {
   if(gate.Busy)return;
   List<PrintQueueInfo> queues;
   try{queues=PrintServices.ListAll();}catch(Exception ex){Notice("Windows redovi nisu očitani.","Windows queues could not be read.",ex.Message);return;}
   var w=Dialog(T("Doktor štampača","Printer doctor"),720,560);var p=new DockPanel{Margin=new Thickness(20)};
   var pick=new ComboBox{MinHeight=36,Margin=new Thickness(0,0,0,12),DisplayMemberPath="Display",ItemsSource=queues};DockPanel.SetDock(pick,Dock.Top);p.Children.Add(pick);
   var text=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Text=queues.Count==0?T("Nema instaliranih Windows redova za štampu.","No Windows print queues are installed."):""};p.Children.Add(text);
   pick.SelectionChanged+=(x,a)=>{var q=pick.SelectedItem as PrintQueueInfo;if(q!=null)text.Text=PrintServices.Diagnostic(q,english);};
   w.Content=p;w.ShowDialog();
  }

  void PaperCleaningGuideClick(object s,RoutedEventArgs e)
  {
   string model=SimpleDisplayRecord==null?null:SimpleDisplayRecord.Model;
   var w=Dialog(T("Čišćenje putanje papira","Paper path cleaning"),620,480);var p=new StackPanel{Margin=new Thickness(22)};
   p.Children.Add(SimpleText(T("Čišćenje putanje papira — uputstvo","Paper path cleaning — guide"),21,"#163A70"));
   p.Children.Add(SimpleText(AddendaCatalogTests.CanShowPathGuide(model)?T("Za "+model+": ubacite nekoliko listova običnog A4 papira i pokrenite čišćenje vođenja papira u Epson održavanju. Ponovite dok list ne izlazi čist. Program ne pokreće uređaj sam.","For "+model+": load a few plain A4 sheets and run paper guide cleaning in Epson maintenance. Repeat until the sheet comes out clean. The app does not start the device itself."):T("Ovo uputstvo je potvrđeno samo za L1300/L1800. Za druge modele pratite uputstvo proizvođača; ono je ovde samo referenca.","This guide is documented only for L1300/L1800. For other models follow the manufacturer's guide; it is reference only here."),14,"#17263D"));
   var driver=FormButton(T("Otvori Epson održavanje","Open Epson maintenance"),true);AutomationProperties.SetAutomationId(driver,"RmPaperCleaningDriver");
   driver.IsEnabled=!demo&&AddendaCatalogTests.CanShowPathGuide(model);driver.Click+=(x,a)=>{w.Close();OpenDriverMaintenanceClick(x,a);};p.Children.Add(driver);
   w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};w.ShowDialog();
  }

  // The operator counts the ejected sheets; -1 means not reported.
  int PaperOutputDialog(PrintQueueInfo queue,int sheets,int first,int total)
  {
   int counted=-1;var w=Dialog(T("Izlazak papira","Paper output"),560,520);var p=new StackPanel{Margin=new Thickness(22)};
   p.Children.Add(SimpleText(T("Koliko je listova potpuno izašlo?","How many sheets were fully ejected?"),20,"#163A70"));
   p.Children.Add(SimpleText(queue.Display+" · "+T("listovi ","sheets ")+first+"–"+(first+sheets-1)+" / "+total,13,"#52647B"));
   var counts=new WrapPanel();
   for(int n=0;n<=sheets;n++){int value=n;var b=new Button{Content=n.ToString(CultureInfo.InvariantCulture),MinWidth=44,Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,0,8,8)};b.Click+=(s,a)=>{counted=value;w.Close();};counts.Children.Add(b);}
   p.Children.Add(counts);
   var later=FormButton(T("Ne mogu da potvrdim","I cannot confirm"),false);later.Click+=(s,a)=>{counted=-1;w.Close();};p.Children.Add(later);
   w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};w.ShowDialog();return counted;
  }
 }
}
