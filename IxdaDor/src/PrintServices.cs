/*
 * Queries Windows printer queues through WMI Win32_Printer. List keeps the queues whose driver
 * name contains "EPSON". Diagnostic formats a read-only status report for one queue. Print
 * re-fetches the queue by its WMI path and sends a test page only if its name, port and driver
 * still match what was listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;

namespace IxdaDor
{
    public static class PrintServices
    {
        public static List<PrintQueueInfo> List()
        {
            return ListAll().Where(p => IsEpsonDriver(p.Driver)).ToList();
        }

        public static bool IsEpsonDriver(string driver)
        {
            // The match is case-insensitive and anywhere in the driver name. A blank driver never
            // matches.
            return !string.IsNullOrWhiteSpace(driver) &&
                driver.IndexOf("EPSON", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static List<PrintQueueInfo> ListAll()
        {
            var queues = new List<PrintQueueInfo>();
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Printer"))
            {
                // Limits the WMI query to 20 seconds.
                searcher.Options.Timeout = TimeSpan.FromSeconds(20);
                using (var items = searcher.Get())
                    foreach (ManagementObject q in items)
                        using (q)
                        {
                            string name = Convert.ToString(q["Name"]);
                            string driver = Convert.ToString(q["DriverName"]);
                            queues.Add(new PrintQueueInfo
                            {
                                Name = name,
                                Driver = driver,
                                Port = Convert.ToString(q["PortName"]),
                                ObjectPath = q.Path.Path,
                                Status = Convert.ToString(q["PrinterStatus"]),
                                ErrorState = Convert.ToString(q["DetectedErrorState"]),
                                WorkOffline = Convert.ToBoolean(q["WorkOffline"]),
                                Jobs = Convert.ToInt32(q["JobCountSinceLastReset"])
                            });
                        }
            }
            // The result is sorted by queue name using the default string comparer.
            return queues.OrderBy(p => p.Name).ToList();
        }

        public static string Diagnostic(PrintQueueInfo q, bool english)
        {
            if (q == null) throw new ArgumentNullException("q");
            // Uses Win32_Printer PrinterStatus values: 3 is idle, 4 is printing and 7 is offline.
            // Every other value is shown as other or unknown, with the raw code kept in
            // parentheses.
            string state = q.Status == "3" ? (english ? "Idle" : "Mirovanje")
                : q.Status == "4" ? (english ? "Printing" : "Štampanje")
                : q.Status == "7" ? (english ? "Offline" : "Van mreže")
                : (english ? "Other / unknown" : "Ostalo / nepoznato");
            return "Vexa Reset & Clean 1.7.5 RC1 — " + DateTimeOffset.Now.ToString("o") + "\r\n\r\n" +
                (english ? "Queue: " : "Red: ") + q.Name + "\r\n" +
                (english ? "Driver: " : "Drajver: ") + q.Driver + "\r\nPort: " + q.Port + "\r\n" +
                (english ? "Windows status: " : "Windows stanje: ") + state + " (" + q.Status + ")\r\nWorkOffline: " + q.WorkOffline +
                "\r\nDetectedErrorState: " + q.ErrorState + "\r\n\r\n" +
                (q.WorkOffline || q.Status == "7" ? (english ? "Check power, connection and the Offline setting in the Windows queue.\r\n" : "Proverite napajanje, vezu i opciju rada van mreže u Windows redu.\r\n") : "") +
                (IsEpsonDriver(q.Driver) ? (english ? "Epson maintenance can be opened from Print tests / Head cleaning.\r\n" : "Epson održavanje otvorite kroz Testove / Čišćenje glave.\r\n") : (english ? "For maintenance use this manufacturer's driver or utility.\r\n" : "Za održavanje koristite drajver ili alat ovog proizvođača.\r\n")) +
                (english ? "\r\nSource: Windows Win32_Printer. Cached queue status does not prove that the printer, scanner or Wi-Fi scan service works. This check did not print, clean or reset anything. Epson waste counters are read separately on the main screen. Canon/HP EEPROM resets are not implemented."
                : "\r\nIzvor: Windows Win32_Printer. Keširani status reda ne potvrđuje ispravnost štampača, skenera niti skeniranja preko Wi-Fi veze. Ova provera nije štampala, čistila ni resetovala. Epson brojači očitavaju se zasebno na glavnom ekranu. Canon/HP EEPROM reset nije implementiran.");
        }

        public static uint Print(PrintQueueInfo selected)
        {
            if (selected == null || string.IsNullOrWhiteSpace(selected.ObjectPath)) throw new InvalidOperationException(I18n.T("NoQueue"));
            using (var q = new ManagementObject(selected.ObjectPath))
            {
                q.Get();
                // The queue is re-read at its stored path. If its name, port or driver no longer
                // match the listed snapshot, the call throws before anything is printed.
                if (Convert.ToString(q["Name"]) != selected.Name ||
                    Convert.ToString(q["PortName"]) != selected.Port ||
                    Convert.ToString(q["DriverName"]) != selected.Driver)
                    throw new InvalidOperationException("Printer queue changed / Red za stampu je promenjen.");
                var options = new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(20) };
                using (var result = q.InvokeMethod("PrintTestPage", null, options))
                    return Convert.ToUInt32(result["ReturnValue"]);
            }
        }
    }
}
