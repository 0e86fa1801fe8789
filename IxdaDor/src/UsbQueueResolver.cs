/*
 * Picks the Windows print queue that belongs to a selected USB device. Resolve keeps named, online
 * queues on USBn ports whose device path, looked up once per port through the supplied function,
 * equals the device's UsbPath. Among these it prefers a single match with the previous choice, and
 * otherwise returns a queue only when exactly one candidate remains. DevicePathForPort is such a
 * lookup against the USB Monitor registry key. SimpleUsbCaption formats a DeviceInfo for one-way
 * bindings.
 */
namespace IxdaDor {
  using System; using System.Collections; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.Linq; using System.Management; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls; using System.Windows.Data;
  using Microsoft.Win32;
  public static class UsbQueueResolver {
    public static string DevicePathForPort(string port) {
      if (!Regex.IsMatch(port??"","^USB[0-9]+$",RegexOptions.IgnoreCase)) return null;
      try {
        using (var key=Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\"+port))
          return key==null?null:System.Convert.ToString(key.GetValue("Device Path"));
      } catch(System.Security.SecurityException) { return null; } catch(UnauthorizedAccessException) { return null; } }
    public static PrintQueueInfo Resolve(DeviceInfo device,IEnumerable<PrintQueueInfo> queues,PrintQueueInfo previous,Func<string,string> devicePath) {
      if (device==null || string.IsNullOrWhiteSpace(device.UsbPath) || queues==null) return null;
      // Caches paths per port, case-insensitively, so queues sharing a port cost one lookup.
      var paths=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      var candidates=queues.Where(q=>q!=null && !q.WorkOffline && q.Status!="7" && !string.IsNullOrWhiteSpace(q.Name) && !string.IsNullOrWhiteSpace(q.ObjectPath) && Regex.IsMatch(q.Port??"","^USB[0-9]+$",RegexOptions.IgnoreCase)).Where(q=>{ if(!paths.ContainsKey(q.Port)) paths[q.Port]=devicePath(q.Port); return string.Equals(paths[q.Port],device.UsbPath,StringComparison.OrdinalIgnoreCase); }).ToList();
      // For example, with two candidates of which one equals previous, that one wins; if neither
      // does, the count of two yields null.
      if(previous!=null){var remembered=candidates.Where(q=>QueueChoiceMemory.Same(q,previous)).ToList(); if(remembered.Count==1)return remembered[0];}
      return candidates.Count==1?candidates[0]:null;
    } }
  internal sealed class SimpleUsbCaption:IValueConverter { public object Convert(object value,Type targetType,object parameter,CultureInfo culture){var d=value as DeviceInfo;return d==null?"":d.Display+" · USB #"+d.Index;} public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture){throw new NotSupportedException();} }
}
