/*
 * Drives the window's device-reset flows: resetting a read device, checking it again after a power
 * cycle, entering a license, submitting a purchase request and importing an archive. Most entry
 * points first check gate.Busy and demo, then hand a bilingual progress label and the real work to
 * Work. The blocking service calls run on the thread pool. Shared fields tie the flows together:
 * record is the device last read, and grant is re-read from service.Commerce whenever the license
 * may have changed, so later policy checks see current state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
namespace IxdaDor
{
    public sealed partial class LiteWindow : Window
    {
  // The license is required and the typed consent confirmed before the reset runs.
  async Task ResetAsync()
  {
    // Licensing is checked before the consent prompt; a null from ResetConsent means no consent
    // was given, so nothing runs.
    service.Commerce.Require(record);
    var typed=ResetConsent(record);
    if(typed==null){Notice("Reset nije pokrenut.","Reset was not started.",null);return;}
    // The reset runs off the UI thread with the consent text the user typed.
    await Task.Run(()=>RunReset(typed));
    // The license lookup is refreshed so later checks and buttons see the state as it stands after
    // the reset.
    grant=service.Commerce.Find(record);
    RecordOutcome();
  }

  async void Reset()
  {
    if(gate.Busy||demo)return;
    // The license lookup is refreshed first so ResetBlockReason judges the current license, not a
    // stale one.
    if(record!=null)grant=service.Commerce.Find(record);
    // The ACTIVATION reason opens the single-reset activation; any other non-null reason shows the
    // requirements instead.
    if(ResetBlockReason()=="ACTIVATION"){ShowSimpleActivation("SINGLE");UpdateButtons();return;}
    if(ResetBlockReason()!=null){ShowResetRequirements();UpdateButtons();return;}
    // A device counts as licensed through either a grant for this record or an active computer
    // license. Fresh compares the record against the current UTC time, so an old read stops here
    // silently.
    if(!LitePolicy.CanReset(record,gate.Busy,demo,grant!=null||service.Commerce.ActiveComputer!=null)||!LitePolicy.Fresh(record,DateTime.UtcNow))return;
    await Work("Priprema reseta…","Preparing reset…",()=>ResetAsync());
  }

  // Checks the same serial and counters after a power cycle; no new reset is started.
  async Task VerifyAfterRestartAsync()
  {
    if(!Confirm(T("Da li ste uređaj isključili i ponovo uključili njegovim dugmetom? Proverava se isti serijski broj i brojači; novi reset se NE pokreće.","Have you powered the printer OFF and ON using its button? This checks the same serial and counters; it does NOT start another reset."))){Notice("Provera nije pokrenuta.","Verification was not started.",null);return;}
    // Earlier read and session results are cleared so completion reflects only the read made after
    // the restart.
    simpleLatestRead=null;
    simpleResumedSession=null;
    await Task.Run(()=>ReadAfterRestart());
    RecordOutcome();
    // Completion runs only after the new read has been recorded.
    SimpleCompleteVerified();
  }

  async void VerifyAfterRestart()
  {
    if(!LitePolicy.CanVerify(record,gate.Busy,demo))return;
    await Work("Provera posle restarta…","Verifying after restart…",()=>VerifyAfterRestartAsync());
  }

  // License code or .rmlicense file; the code is checked locally and starts no reset.
  async void EnterLicense()
  {
    if(gate.Busy)return;
    // The dialog's handlers set chosen, which holds either the pasted code or a file path.
    // fromCode tells the two apart; closing the window any other way leaves chosen null.
    string chosen=null;
    bool fromCode=false;
    Window w=Dialog(T("Unesi licencni kod","Enter license code"),700,580);
    var panel=new StackPanel{Margin=new Thickness(22)};
    panel.Children.Add(new TextBlock{Text=T("Nalepi ceo RM1 kod koji ti je poslao prodavac.","Paste the complete RM1 code sent by your seller."),FontSize=19,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
    var input=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=170,MaxLength=50000};
    panel.Children.Add(input);
    var paste=new Button{Content=T("Nalepi kod iz poruke","Paste code from message"),IsEnabled=!demo,Padding=new Thickness(12),Margin=new Thickness(0,10,0,0)};
    AutomationProperties.SetAutomationId(paste,"RmPasteLicense");
    paste.Click+=(s,e)=>
    {
      // A clipboard failure is shown as a message instead of escaping the click handler.
      try
      {
        if(Clipboard.ContainsText())input.Text=Clipboard.GetText();
        else Message(T("Prvo kopirajte kod iz poruke prodavca.","Copy the code from the seller's message first."));
      }
      catch(Exception ex){Message(ex.Message);}
    };
    panel.Children.Add(paste);
    var apply=new Button{Content=T("Proveri i aktiviraj kod","Verify and activate code"),IsEnabled=false,Padding=new Thickness(12),Margin=new Thickness(0,14,0,10)};
    // Apply stays disabled in demo mode and while the box is empty or whitespace.
    input.TextChanged+=(s,e)=>apply.IsEnabled=!demo&&!string.IsNullOrWhiteSpace(input.Text);
    apply.Click+=(s,e)=>{chosen=input.Text;fromCode=true;w.Close();};
    panel.Children.Add(apply);
    var file=new Button{Content=T("Ili učitaj .rmlicense datoteku","Or import a .rmlicense file"),IsEnabled=!demo,Padding=new Thickness(12)};
    file.Click+=(s,e)=>
    {
      var dialog=new OpenFileDialog{Filter="RM activation (*.rmlicense)|*.rmlicense",CheckFileExists=true};
      // Closing w ends the modal ShowDialog below with the chosen path.
      if(dialog.ShowDialog(w)==true){chosen=dialog.FileName;w.Close();}
    };
    panel.Children.Add(file);
    panel.Children.Add(new TextBlock{Text=T("Kod se proverava lokalno. Aktivacija ne pokreće reset. Za pojedinačni reset prvo očitajte odgovarajući štampač. Mesečna licenca važi mesec dana od izdavanja.","The code is checked locally. Activation does not start a reset. Read the matching printer before importing a single-reset code. Monthly licenses last one month from issue."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0)});
    w.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    w.ShowDialog();
    // demo is checked again after the modal dialog returns, before anything is imported.
    if(chosen==null||demo)return;
    await Work("Provera aktivacije…","Checking activation…",async()=>
    {
      await Task.Run(()=>
      {
        // Both import paths receive record, which may be null when no device has been read.
        if(fromCode){service.Commerce.ImportCode(chosen,record);return;}
        service.Commerce.ImportActivation(chosen,record);
      });
      if(record!=null)grant=service.Commerce.Find(record);
      Notice("Kod je prihvaćen. Klikni Potvrdi reset; slede potvrda fizičkog servisa i serijskog broja.","Code accepted. Choose Confirm reset; physical servicing and serial number confirmation come next.",null);
    });
  }

  // One request per device: an unconfirmed local request is retried as the same request.
  async void SubmitOrder()
  {
    // No request is made without a read device.
    if(gate.Busy||demo||record==null)return;
    try
    {
      var bridge=new OrderBridgeClient(root,service.DataRoot);
      OrderBridgeRecord existing=bridge.FindExisting(record,service.Commerce.InstallationId);
      OrderRequest request;
      string path;
      string email;
      if(existing!=null)
      {
        // A request the server already stored is never sent again for the same device.
        if(existing.Persisted){Notice("Zahtev je već primljen na serveru. Ne pravite novi za isti uređaj.","The server already received this request. Do not create another for the same device.",existing.OrderId);return;}
        if(!Confirm(T("Postoji lokalno sačuvan zahtev "+existing.OrderId+" bez potvrde servera. Ponoviti slanje ISTOG zahteva?","A locally saved request "+existing.OrderId+" has no server receipt. Retry the SAME request?")))return;
        request=bridge.ReadExisting(existing.OrderId);
        path=bridge.InternalOrderPath(existing.OrderId);
        // The stored address is reused; the user is only asked when none was saved.
        email=string.IsNullOrWhiteSpace(existing.Email)?AskOrderEmail():existing.Email;
        if(email==null)return;
      }
      else
      {
        email=AskOrderEmail();
        if(email==null)return;
        // The default name combines the model with the local time as fourteen digits
        // (yyyyMMddHHmmss), so repeated saves get distinct names.
        var dialog=new SaveFileDialog{Filter="RM request (*.rmorder)|*.rmorder",FileName="RM-RESET-"+record.Model+"-"+DateTime.Now.ToString("yyyyMMddHHmmss")+".rmorder",OverwritePrompt=true};
        if(dialog.ShowDialog(this)!=true)return;
        request=service.Commerce.CreateOrder(record,dialog.FileName);
        path=dialog.FileName;
      }
      await Work("Predaja zahteva…","Submitting request…",async()=>
      {
        OrderBridgeResult result;
        // A failed submit still leaves the local file, so the notice carries the order id for a
        // later retry through the existing-request path.
        try{result=await Task.Run(()=>bridge.Submit(request,path,email));}
        catch(Exception ex){Notice("Sačuvano lokalno — nije potvrđen prijem na serveru.","Saved locally — server receipt not confirmed.",request.OrderId+Environment.NewLine+ex.Message);return;}
        // Only a Persisted result is reported as received; anything else is shown as saved locally
        // together with result.Detail.
        if(result.Persisted)Notice("Zahtev je primljen i trajno sačuvan na serveru. Uplatu proverava RM; ovo nije aktivacija.","The server received and saved the request. RM verifies payment; this is not activation.",request.OrderId+Environment.NewLine+result.RequestId);
        else Notice("Sačuvano lokalno — nije potvrđen prijem na serveru.","Saved locally — server receipt not confirmed.",request.OrderId+Environment.NewLine+result.Detail);
      });
    }
    catch(Exception ex){Notice("Zahtev nije predat. Proverite lokalnu kopiju.","Request not submitted. Check the local copy.",ex.Message);}
  }

  /// <summary>
  /// Caches a chosen archive through service.Engine.Import on the thread pool; unlike the other
  /// flows it checks neither gate.Busy nor demo, and the success notice appears only after Import
  /// returns.
  /// </summary>
  async Task ImportEwrArchive()
  {
    var dialog=new OpenFileDialog{Filter="EWR 1.4.1 archive (*.zip)|*.zip",CheckFileExists=true};
    if(dialog.ShowDialog(this)!=true)return;
    await Task.Run(()=>service.Engine.Import(dialog.FileName));
    Notice("EWR arhiva je proverena i sačuvana. Sada pronađite uređaj.","EWR archive verified and cached. Discover the device next.",null);
  }

    }
}
