/*
 * Shows a print queue's driver document settings dialog. OpenDialog first runs ValidateQueue,
 * which re-reads the queue through WMI and rejects a stale selection. It then sizes, reads and
 * prompts on a DEVMODE buffer through winspool, and afterwards frees the buffer and closes the
 * printer handle.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxdaDor
{
    public static class DriverMaintenance
    {
        [DllImport("winspool.drv", EntryPoint="OpenPrinterW", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint="ClosePrinter", SetLastError=true)]
        static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint="DocumentPropertiesW", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern int DocumentProperties(IntPtr owner, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);

        public static void ValidateQueue(PrintQueueInfo queue)
        {
            // A null queue, or one without a WMI object path, cannot be re-read, so it is rejected
            // up front.
            if (queue == null || string.IsNullOrWhiteSpace(queue.ObjectPath)) throw new InvalidOperationException("Choose an Epson printer queue first.");
            using (ManagementObject live = new ManagementObject(queue.ObjectPath)) {
                live.Get();
                // Any name, port or driver mismatch, or a driver failing the PrintServices check,
                // means the cached selection is stale.
                if (Convert.ToString(live["Name"]) != queue.Name || Convert.ToString(live["PortName"]) != queue.Port || Convert.ToString(live["DriverName"]) != queue.Driver || !PrintServices.IsEpsonDriver(queue.Driver))
                    throw new InvalidOperationException("Printer queue identity changed; select it again.");
            }
        }
        public static int OpenDialog(IntPtr owner, PrintQueueInfo queue)
        {
            ValidateQueue(queue);
            IntPtr printer, dev = IntPtr.Zero;
            if (!OpenPrinter(queue.Name, out printer, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try {
                // Mode 0 with null buffers returns only the number of bytes the driver needs for
                // its settings.
                int size = DocumentProperties(owner, printer, queue.Name, IntPtr.Zero, IntPtr.Zero, 0);
                // Sizes outside 1 byte to 4 MiB are refused before anything is allocated.
                if (size <= 0 || size > 4 * 1024 * 1024) throw new InvalidOperationException("The driver did not return valid settings.");
                dev = Marshal.AllocHGlobal(size);
                // Mode 2 fills dev with the current settings, so the dialog below starts from them
                // and edits them in place.
                if (DocumentProperties(owner, printer, queue.Name, dev, IntPtr.Zero, 2) < 0) throw new InvalidOperationException("Cannot read driver settings.");
                return DocumentProperties(owner, printer, queue.Name, dev, dev, 14); // DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER
            } finally { if (dev != IntPtr.Zero) Marshal.FreeHGlobal(dev); ClosePrinter(printer); }
        }
    }
}
