/*
 * Remembers which Windows print queue the user picked for a particular USB printer, and provides
 * the dialog for picking it. QueueChoiceMemory keys the stored queue by model, serial and USB
 * path. It returns the queue only for that same device, and Find returns it only if exactly one
 * freshly listed queue still equals it. QueueChoiceDialog first lists queues whose name or driver
 * contains the model as a whole token, can switch to all queues, preselects the previous choice
 * and returns the pick only when confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace IxdaDor {
 internal sealed class QueueChoiceMemory {
  string identity; PrintQueueInfo chosen;
  /// <summary>
  /// Records without a USB path all share MANUAL-NO-USB, so they all see the same remembered queue.
  /// </summary>
  static string Identity(SessionRecord r){return r!=null&&r.Device!=null&&!string.IsNullOrWhiteSpace(r.Device.UsbPath)?r.Model+"\n"+r.Serial+"\n"+r.Device.UsbPath:"MANUAL-NO-USB";}
  /// <summary>
  /// Uses ordinal string equality, so a change of letter case in any field counts as a different
  /// queue.
  /// </summary>
  internal static bool Same(PrintQueueInfo a,PrintQueueInfo b){return a!=null&&b!=null&&a.Name==b.Name&&a.Port==b.Port&&a.Driver==b.Driver&&a.ObjectPath==b.ObjectPath;}
  /// <summary>
  /// Stores a copy of the four fields, so later changes to q do not reach the memory. A null q
  /// clears the choice.
  /// </summary>
  internal void Remember(SessionRecord record,PrintQueueInfo q){identity=Identity(record);chosen=identity==null||q==null?null:new PrintQueueInfo{Name=q.Name,Port=q.Port,Driver=q.Driver,ObjectPath=q.ObjectPath};}
  /// <summary>
  /// Returns null when any part of the key differs, e.g. the same USB path with a different serial.
  /// </summary>
  internal PrintQueueInfo For(SessionRecord record){return identity!=null&&identity==Identity(record)?chosen:null;}
  /// <summary>
  /// None or several matches give null, leaving the caller to ask the user again.
  /// </summary>
  internal PrintQueueInfo Find(SessionRecord record,IEnumerable<PrintQueueInfo> fresh){PrintQueueInfo prior=For(record);if(prior==null)return null;var hits=fresh.Where(q=>Same(q,prior)).ToList();return hits.Count==1?hits[0]:null;}
 }
 internal sealed class QueueChoiceDialog:Window{
  internal readonly ListBox Choices=new ListBox{MinHeight=170,DisplayMemberPath="Display",SelectionMode=SelectionMode.Single};
  internal readonly Button Use=new Button{MinHeight=40,Padding=new Thickness(16,8,16,8),IsDefault=true,IsEnabled=false};
  internal readonly TextBlock Selection=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};
  internal readonly CheckBox ShowAll=new CheckBox{Margin=new Thickness(0,0,0,10)};
  readonly bool english;readonly List<PrintQueueInfo> all;readonly List<PrintQueueInfo> matching;
  string T(string sr,string en){return english?en:sr;}
  /// <summary>
  /// Null unless the dialog closed through Use; Cancel or closing the window gives null.
  /// </summary>
  internal PrintQueueInfo SelectedQueue{get{return DialogResult==true?Choices.SelectedItem as PrintQueueInfo:null;}}
  internal QueueChoiceDialog(Window owner,List<PrintQueueInfo> queues,SessionRecord record,PrintQueueInfo previous,bool en){
   english=en;all=queues.ToList(); Owner=owner;Title=T("Windows red za testove i održavanje","Windows queue for tests and maintenance");
   // Capped at 720 by 560, but shrinks to the work area minus 32 on small screens.
   Width=Math.Min(720,SystemParameters.WorkArea.Width-32);Height=Math.Min(560,SystemParameters.WorkArea.Height-32);MinWidth=480;MinHeight=360;
   WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new System.Windows.Media.FontFamily("Segoe UI");FontSize=14;Background=System.Windows.Media.Brushes.White;
   var root=new DockPanel{Margin=new Thickness(20)};var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
   top.Children.Add(new TextBlock{Text=record==null?T("Izaberite instalirani Windows štampač.","Choose an installed Windows printer."):T("USB štampač je već očitan: ","USB printer already read: ")+record.Model+" · "+record.Serial,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
   top.Children.Add(new TextBlock{Text=T("Vezu sa Windows redom nije moguće jednoznačno odrediti ili je zatražena promena. Izaberite red jednom; naredne radnje ga koriste dok pripada istom USB uređaju.","The Windows queue mapping is ambiguous or a change was requested. Choose it once; subsequent actions reuse it while it belongs to the same USB device."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)});
   // Case-insensitive whole-token match on the model within name plus driver: L3150 matches "EPSON
   // L3150 Series" but not "L31500". A blank model leaves the list empty.
   string model=record==null?null:record.Model;matching=string.IsNullOrWhiteSpace(model)?new List<PrintQueueInfo>():all.Where(q=>Regex.IsMatch((q.Name??"")+" "+(q.Driver??""),"(?i)(?<![A-Z0-9])"+Regex.Escape(model)+"(?![A-Z0-9])")).ToList();
   // With no matches, the toggle is checked and hidden, so the full list shows without a switch.
   ShowAll.Content=T("Prikaži sve instalirane štampače","Show all installed printers");ShowAll.IsChecked=matching.Count==0;ShowAll.Visibility=matching.Count==0?Visibility.Collapsed:Visibility.Visible;top.Children.Add(ShowAll);
   var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(Selection);
   var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
   var cancel=new Button{Content=T("Odustani","Cancel"),IsCancel=true,MinHeight=40,Padding=new Thickness(16,8,16,8),Margin=new Thickness(0,0,10,0)};buttons.Children.Add(cancel);
   Use.Content=T("Koristi izabrani","Use selected");buttons.Children.Add(Use);bottom.Children.Add(buttons);
   AutomationProperties.SetAutomationId(Choices,"RmQueueChoices");AutomationProperties.SetAutomationId(Use,"RmQueueConfirm");
   // Setting DialogResult closes the window, and Use does so only while a queue is selected.
   Choices.SelectionChanged+=(s,e)=>UpdateSelection();Use.Click+=(s,e)=>{if(Choices.SelectedItem is PrintQueueInfo)DialogResult=true;};
   // Keeps the current selection if it exists in the new source, otherwise clears it.
   Action refresh=delegate{var keep=Choices.SelectedItem as PrintQueueInfo;Choices.ItemsSource=ShowAll.IsChecked==true?all:matching;Choices.SelectedItem=keep!=null&&Choices.ItemsSource.Cast<object>().Contains(keep)?keep:null;UpdateSelection();};
   ShowAll.Checked+=delegate{refresh();};ShowAll.Unchecked+=delegate{refresh();};refresh();
   // If the previous queue falls outside the filtered list, the dialog switches to all queues so
   // it can be preselected.
   if(previous!=null){var hit=all.SingleOrDefault(q=>QueueChoiceMemory.Same(q,previous));if(hit!=null){if(!matching.Contains(hit))ShowAll.IsChecked=true;Choices.SelectedItem=hit;}}
   // Loaded refreshes the selection text and focuses the list for keyboard use.
   root.Children.Add(Choices);Content=root;Loaded+=delegate{UpdateSelection();Choices.Focus();};
  }
  /// <summary>
  /// Use is enabled only while a queue is selected; the text shows its display name and driver.
  /// </summary>
  void UpdateSelection(){var q=Choices.SelectedItem as PrintQueueInfo;Use.IsEnabled=q!=null;Selection.Text=q==null?T("Još nije izabran red. Kliknite naziv u listi.","No queue selected yet. Click a name in the list."):T("Izabrano: ","Selected: ")+q.Display+"\n"+T("Drajver: ","Driver: ")+q.Driver;}
 }
}
