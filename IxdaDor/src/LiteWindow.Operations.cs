/*
 * Drives the window's device operations: finding USB devices, reading status and counters, and
 * sending a Windows test page. Every operation runs through Work, which takes the single busy
 * gate, shows a bilingual phase and a stopwatch, and turns any exception into a notice. Slow calls
 * such as service.Read, service.Discover and the print queue calls run on Task.Run, and their
 * results come back to the UI. The record and grant fields are shared by Read and Discover:
 * Discover clears them, and Read fills them in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DrawingPrintDocument = System.Drawing.Printing.PrintDocument;
using DrawingPrintPage = System.Drawing.Printing.PrintPageEventArgs;
using DrawingFont = System.Drawing.Font;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingPoint = System.Drawing.Point;

namespace IxdaDor
{
    public sealed partial class LiteWindow : Window
    {
        /// <summary>
        /// Bilingual labels for the cleaning and ink-charge operations. In this table only the
        /// shipping-liquid charge passes advanced=true.
        /// </summary>
        internal static readonly AddendumRow[] CleaningRows = new AddendumRow[]
        {
            new AddendumRow("CLEAN_CL1","CL1 (Weak)","CL1 — blago čišćenje","CL1 — weak cleaning"),
            new AddendumRow("CLEAN_CL2","CL2 (Middle)","CL2 — srednje čišćenje","CL2 — medium cleaning"),
            new AddendumRow("CLEAN_CL3","CL3 (Strong)","CL3 — jako čišćenje","CL3 — strong cleaning"),
            new AddendumRow("CLEAN_POWER","Power Cleaning","Intenzivno čišćenje","Intensive cleaning"),
            new AddendumRow("CHARGE_HEAD","Head ink charge","Punjenje glave mastilom","Head ink charge"),
            new AddendumRow("CHARGE_SHIPPING_LIQUID","Shipping liquid charge","Punjenje transportnom tečnošću","Shipping liquid charge",true),
            new AddendumRow("CHARGE_INITIAL","Initial ink charge","Početno punjenje sistema mastilom","Initial ink charge"),
        };
        /// <summary>
        /// Plain label holder: Original, Sr and En are display texts keyed by Id, and Advanced
        /// defaults to false.
        /// </summary>
        internal sealed class AddendumRow
        {
            public string Id, Original, Sr, En;
            public bool Advanced;
            public AddendumRow(string id,string original,string sr,string en,bool advanced=false)
            {
                Id=id; Original=original; Sr=sr; En=en; Advanced=advanced;
            }
        }

        /// <summary>
        /// Returns silently when no allowed device is selected. When a saved record can still be
        /// verified, it asks for confirmation first, because a new read does not resolve that
        /// earlier reset.
        /// </summary>
        private async void Read(object sender, RoutedEventArgs e)
        {
            DeviceInfo d=devices.SelectedItem as DeviceInfo;
            if(d==null||!d.Allowed) return;
            if(record!=null && Labels.CanVerify(record.State) && !Confirm(T("Sačuvan je nedovršen reset. Nova sesija ne zamenjuje 'Proveri posle restarta'. Nastaviti novo očitavanje?","An unresolved reset exists. A new read does not replace Verify after restart. Start a separate read?"))) return;
            // The grant lookup comes after SimpleAcceptReading, so it sees whatever record that
            // call leaves behind.
            await Work("Očitavanje statusa i brojača…","Reading status and counters…",async()=>{ SimpleAcceptReading(await Task.Run(()=>service.Read(d)),service.History()); grant=service.Commerce.Find(record); RecordOutcome(); });
        }
        private async void Discover(object sender, RoutedEventArgs e)
        {
            // Early exit while another operation holds the gate. Without it, the download prompt
            // below could appear during a running operation.
            if(gate.Busy) return;
            // The prompt appears only outside demo mode and only when the archive file is missing
            // from the cache.
            if(!demo && !File.Exists(service.Engine.Archive) && !Confirm(T("EWR 1.4.1 nije u kešu. Program će ga preuzeti sa izvornog projekta i proveriti SHA-256. Za rad bez interneta koristite 'Učitaj EWR ZIP'. Nastaviti?","EWR 1.4.1 is not cached. Download the pinned archive from the original project and verify SHA-256? For offline setup use Import EWR ZIP."))) return;
            // The changing flag brackets the list replacement and the cleared selection. Record
            // and grant are reset because they belonged to the previous list, and the notice text
            // depends on whether zero devices were found.
            await Work("Tražim USB uređaje…","Finding USB devices…",async()=>{ var d=await Task.Run(()=>service.Discover()); changing=true; devices.ItemsSource=d; devices.SelectedIndex=-1; changing=false; record=null; grant=null; Notice(d.Count==0?"Nije pronađen Epson USB. Proverite kabl i napajanje, pa ponovite pretragu.":"Izaberite odgovarajući USBPRINT uređaj iz liste, pa kliknite Očitaj stanje.",d.Count==0?"No Epson USB found. Check the cable and power, then discover again.":"Select the correct USBPRINT device, then click Read status."); });
        }
        private async void TestPrint(object sender, RoutedEventArgs e)
        {
            if(gate.Busy) return;
            // Demo mode only waits 900 ms and reports; it never touches Windows printing.
            if(demo)
            {
                await Work("DEMO slanje štampe","DEMO print submission",async()=>{ await Task.Delay(900); Notice("DEMO prikaz — Windows štampa nije pozvana.","DEMO preview — Windows printing was not called."); }); return;
            }
            await Work("Izbor i slanje Windows probne strane…","Selecting and submitting a Windows test page…",async()=>{
                List<PrintQueueInfo> queues=await Task.Run(()=>PrintServices.ListAll());
                // A null queue means nothing was chosen, so nothing is printed.
                PrintQueueInfo q=PickQueue(queues,false);
                if(q==null){ Notice("Štampa nije pokrenuta.","Printing was not started."); return; }
                if(!Confirm(T("Poslati JEDNU Windows probnu stranu na:","Send ONE Windows test page to:")+Environment.NewLine+q.Display+Environment.NewLine+T("Ovo nije originalni Epson test dizni.","This is not an Epson nozzle-check pattern."))){ Notice("Otkazano pre slanja.","Cancelled before submission."); return; }
                // The DeviceLease stays held only while Print runs on the worker thread, and the
                // using block releases it even if Print throws.
                uint result=await Task.Run(()=>{ using(new DeviceLease()) return PrintServices.Print(q); });
                // LitePolicy decides from the return code whether Windows accepted the job. A
                // rejection shows the raw code, formatted with the invariant culture.
                if(LitePolicy.PrintSubmitted(result)) Notice("Windows je prihvatio probnu stranu. Proverite papir i otisak.","Windows accepted the test page. Check the paper and printed result.",q.Display);
                else Notice("Windows je odbio zahtev za test štampu.","Windows rejected the test-page request.","ReturnValue="+result.ToString(System.Globalization.CultureInfo.InvariantCulture));
            });
        }
        /// <summary>
        /// Runs one operation at a time. If TryEnter fails, the action never runs and the UI is
        /// left unchanged.
        /// </summary>
        private async Task Work(string sr,string en,Func<Task> action)
        {
            if(!gate.TryEnter())return;
            // Clears the previous phase, semantic result, detail and outcome before the action
            // starts, so stale results never show during the new run.
            phaseSr=sr;phaseEn=en;semantic=null;detail=null;outcomeSr="";outcomeEn="";watch.Restart();RenderOutcome();UpdateButtons();RefreshMotion();
            try
            {
                // Any exception ends as a notice with its message. Nothing is retried.
                try { await action(); }
                catch(Exception ex) { Notice("Operacija nije potvrđena. Nema automatskog ponavljanja.","Operation not confirmed. No automatic retry.",ex.Message); }
            }
            finally
            {
                // The finally block always releases the gate and restores Ready. The time shows
                // only the minutes and seconds parts: 75 s gives "01:15", and 1 h 2 min 5 s gives
                // "02:05".
                watch.Stop();gate.Exit();phaseSr="Spremno";phaseEn="Ready";time.Text=watch.Elapsed.ToString(@"mm\:ss");RefreshMotion();RenderRecord();RenderOutcome();UpdateButtons();
            }
        }
    }
}
