/*
 * Runs the WPF application with one LiteWindow as the main window, so closing it ends the app; a
 * non-empty startup warning is shown once the window has loaded.
 */
using System;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IxdaDor
{
    public static class LiteDesktop
    {
        public static void Run(string root, bool demo, string startupWarning = null)
        {
            Application app=new Application { ShutdownMode=ShutdownMode.OnMainWindowClose };
            var window=new LiteWindow(root,demo);
            // BeginInvoke queues the warning so it runs after the Loaded handler returns.
            if(!string.IsNullOrEmpty(startupWarning)) window.Loaded+=(s,e)=>window.Dispatcher.BeginInvoke((Action)(()=>window.ShowStartupWarning(startupWarning)));
            app.Run(window);
        }
    }
}
