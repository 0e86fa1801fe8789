/*
 * Starts the program either as the normal desktop app or in one of several built-in test modes,
 * and wraps all startup in one handler that logs the error and reports it. Flags are parsed into
 * booleans. The portable startup test runs on its own. Otherwise a registry release check must
 * pass first. Then resources are prepared (skipped for self-tests), translations are loaded, and
 * the engine archive is prepared in a per-user cache; a failure there becomes a warning instead of
 * ending startup. The self-tests reach LiteWindow's private fields and handlers by name through
 * reflection, so renaming them breaks these tests only at run time. Exit codes are 0 for success,
 * 1 for failure, 2 for an unknown argument and 3 when the framework release is too low.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxdaDor
{
    public static class Program
    {
        /// <summary>
        /// WPF windows and dialogs need a single-threaded apartment on the main thread, so every
        /// mode below depends on this attribute.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                // These two forms are matched only when they are the entire command line of
                // exactly two arguments. They skip flag parsing and the registry check, and their
                // return value becomes the exit code.
                if (args.Length == 2 && args[0] == "--simple-ui-test") return SimpleUiTests.Run(root, args[1]);
                if (args.Length == 2 && args[0] == "--product-ui-test") return ProductUiTest.Run(root, args[1]);
                bool demo = false, uiSelfTest = false, flowSelfTest = false, paperSelfTest = false, cleaningSelfTest = false;
                string startupTestRoot = null;
                // Flags may come in any order. Only the portable startup flag consumes the
                // argument after it. For example, "--portable-startup-test" given last has no
                // value, falls through to the final else and exits with 2.
                for (int i = 0; i < (args ?? new string[0]).Length; i++)
                {
                    string arg = args[i];
                    // "-Demo" is matched without regard to case, but "--demo" and every other flag
                    // must match exactly.
                    if (string.Equals(arg, "-Demo", StringComparison.OrdinalIgnoreCase) || arg == "--demo") demo = true;
                    else if (arg == "--ui-self-test") uiSelfTest = true;
                    else if (arg == "--ui-flow-self-test") flowSelfTest = true;
                    else if (arg == "--ui-paper-dialog-self-test") paperSelfTest = true;
                    else if (arg == "--ui-cleaning-dialog-self-test") cleaningSelfTest = true;
                    else if (arg == "--portable-startup-test" && i + 1 < args.Length) startupTestRoot = args[++i];
                    else if (arg == "--version")
                    {
                        // Returns at once, so flags after it are never checked: "--demo --version"
                        // prints and exits 0, and so does "--version --bogus".
                        Console.WriteLine("RM Reset Lite 1.2.3 RC1 (engine/workflow base 1.7.5)");
                        return 0;
                    }
                    else
                    {
                        // Parsing stops at the first unrecognized argument, so later arguments are
                        // never looked at.
                        Console.Error.WriteLine("Unknown argument: " + arg);
                        return 2;
                    }
                }
                if (startupTestRoot != null)
                {
                    // The thrown exception reaches the catch below. Because the argument list
                    // contains the startup test flag, it is written to stderr with exit code 1 and
                    // no message box is shown.
                    if (demo || uiSelfTest || flowSelfTest || paperSelfTest || cleaningSelfTest) throw new InvalidDataException("Startup test cannot be combined with other modes.");
                    // Runs before the registry check and before Prepare with the default base, so
                    // every file the test touches comes from the test root it was given.
                    PortableStartupTest(root, startupTestRoot);
                    return 0;
                }
                // OpenSubKey returns null when the key is absent. A missing key gives release 0,
                // which fails the check just as a low value does.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    int release = key == null ? 0 : Convert.ToInt32(key.GetValue("Release", 0));
                    // Any release value below this threshold shows the bilingual message and exits
                    // with 3, before any resources are prepared or any window is created.
                    if (release < 528040)
                    {
                        MessageBox.Show("Potreban je Microsoft .NET Framework 4.8 ili noviji. Instalirajte ga kroz zvanični Microsoft/Windows postupak, pa ponovo otvorite program.\n\nMicrosoft .NET Framework 4.8 or newer is required.", "RM Reset & Clean", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return 3;
                    }
                }
                bool selfTest = uiSelfTest || flowSelfTest || paperSelfTest || cleaningSelfTest;
                string startupWarning = null;
                // Prepare can return a different resource root than the executable directory (the
                // startup test below relies on this for recovered settings), so root is
                // reassigned. Self-tests keep the executable directory and never get a startup
                // warning.
                if (!selfTest) root = PortableBootstrap.Prepare(root, PortableBootstrap.DefaultBase, out startupWarning);
                // Translations are loaded only after root has its final value, so a recovered root
                // supplies its own translation files.
                I18n.Load(root);
                if (!selfTest)
                {
                    // Demo mode uses a separate data folder, so demo runs never read or write the
                    // cache of a normal run.
                    string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelriRia", demo ? "IxdaDorReset-DEMO" : "IxdaDorReset");
                    try
                    {
                        // A failure here does not stop startup. The message is added to any
                        // warning from Prepare, separated by a newline, and LiteDesktop shows it
                        // later.
                        PortableBootstrap.PrepareEngine(Path.Combine(dataRoot, "cache", EngineManager.ArchiveName));
                    }
                    catch (Exception ex)
                    {
                        string message = "Pronađi USB i Očitaj stanje nisu dostupni dok EWR 1.4.1 nije ispravan. / Find USB and Read status are unavailable until EWR 1.4.1 is ready. " + ex.Message;
                        startupWarning = string.IsNullOrEmpty(startupWarning) ? message : startupWarning + Environment.NewLine + message;
                    }
                }
                // Each self-test returns 0 only when it completes. Any failed check throws into
                // the catch below, which returns 1.
                if (paperSelfTest)
                {
                    PaperDialogSelfTest(root);
                    return 0;
                }
                if (cleaningSelfTest)
                {
                    CleaningDialogSelfTest(root);
                    return 0;
                }
                if (flowSelfTest)
                {
                    // Installs a dispatcher-based synchronization context, so work the window
                    // posts through SynchronizationContext during Find and Read resumes on this
                    // thread while Pump runs nested frames.
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                    Application app = new Application();
                    // The true argument is what the checks below rely on for DEMO devices and a
                    // DEMO record, so no real device is contacted.
                    LiteWindow window = new LiteWindow(root, true);
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    ComboBox devices = (ComboBox)typeof(LiteWindow).GetField("devices", flags).GetValue(window);
                    Button read = (Button)typeof(LiteWindow).GetField("read", flags).GetValue(window);
                    // Read has to stay disabled until an allowed device is selected. This is
                    // checked before Find runs so the starting state is proven too.
                    if (read.IsEnabled) throw new InvalidDataException("Read must start disabled.");
                    Button discover = (Button)typeof(LiteWindow).GetField("discover", flags).GetValue(window);
                    // The gate ticket is read before the click. Pump then waits for it to grow,
                    // which shows that the click actually went through the gate.
                    int findTicket = ((LiteOperationGate)typeof(LiteWindow).GetField("gate", flags).GetValue(window)).Ticket;
                    discover.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Pump(window, flags, findTicket, () => devices.Items.Count > 0);
                    if (devices.Items.Count == 0) throw new InvalidDataException("Find produced no DEMO device.");
                    devices.SelectedIndex = 0;
                    if (!read.IsEnabled) throw new InvalidDataException("Allowed selection did not enable Read.");
                    // Selecting a device alone must not create a session record; only the Read
                    // click may.
                    if (typeof(LiteWindow).GetField("record", flags).GetValue(window) != null) throw new InvalidDataException("Selection created a record.");
                    // Builds a device with Allowed false and replaces ItemsSource with the
                    // discovered device at index 0 and this one at index 1. Selecting each in turn
                    // checks that Read follows the Allowed flag and the presence of a selection.
                    DeviceInfo unsupported = new DeviceInfo { Allowed = false, RawModel = "Unsupported Epson", Note = "unsupported" };
                    devices.ItemsSource = new DeviceInfo[] { devices.Items[0] as DeviceInfo, unsupported };
                    devices.SelectedItem = unsupported;
                    if (read.IsEnabled) throw new InvalidDataException("Unsupported selection enabled Read.");
                    devices.SelectedItem = null;
                    if (read.IsEnabled) throw new InvalidDataException("Cleared selection enabled Read.");
                    devices.SelectedIndex = 0;
                    if (!read.IsEnabled) throw new InvalidDataException("Allowed reselection did not enable Read.");
                    // The ticket is read again because Find has already advanced it. Pump has to
                    // see it grow past the value after Find.
                    int readTicket = ((LiteOperationGate)typeof(LiteWindow).GetField("gate", flags).GetValue(window)).Ticket;
                    read.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Pump(window, flags, readTicket, () => typeof(LiteWindow).GetField("record", flags).GetValue(window) != null);
                    SessionRecord record = (SessionRecord)typeof(LiteWindow).GetField("record", flags).GetValue(window);
                    // The record must be marked demo and must be in the "READ_OK" state string;
                    // any other state fails the flow.
                    if (record == null || !record.Demo || record.State != "READ_OK") throw new InvalidDataException("Read click did not create DEMO READ_OK record.");
                    window.Close();
                    app.Shutdown();
                    Console.WriteLine("PASS: in-process WPF Find→Select→Read flow; no device, print, reset or payment call.");
                    return 0;
                }
                if (uiSelfTest)
                {
                    Application app = new Application();
                    LiteWindow window = new LiteWindow(root, true);
                    // Measure and Arrange at 900 by 740 force layout without showing the window,
                    // so a broken layout throws here without anything appearing on screen.
                    window.Measure(new Size(900, 740));
                    window.Arrange(new Rect(0, 0, 900, 740));
                    // The title must contain both the engine version text and DEMO, which shows
                    // that the demo argument reached the window title.
                    if (window.Content == null || !window.Title.Contains("1.7.5") || !window.Title.Contains("DEMO")) throw new InvalidDataException("Lite window preflight failed.");
                    window.Close();
                    app.Shutdown();
                    Console.WriteLine("PASS: WPF lite window created and laid out; no device discovery or printing. Visual acceptance NOT_RUN.");
                    return 0;
                }
                LiteDesktop.Run(root, demo, startupWarning);
                return 0;
            }
            catch (Exception ex)
            {
                // Startup test failures go to stderr only, with exit code 1, so a scripted run
                // gets neither a log file nor a modal box.
                if (args != null && Array.IndexOf(args, "--portable-startup-test") >= 0)
                {
                    Console.Error.WriteLine(ex);
                    return 1;
                }
                // The log always goes under the non-demo folder, even in demo mode, and is named
                // with the local time to the second.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelriRia", "IxdaDorReset", "startup", "LITE-ERROR-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // Any failure while writing the log is swallowed, so the original exception still
                // reaches the console and the message box.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.WriteAllText(logPath, ex.ToString());
                }
                catch
                {
                }
                Console.Error.WriteLine(ex.ToString());
                // The message box is shown only when no self-test flag is present, because a modal
                // box would block an unattended run until someone clicks it.
                if (args == null || (Array.IndexOf(args, "--ui-self-test") < 0 && Array.IndexOf(args, "--ui-flow-self-test") < 0 && Array.IndexOf(args, "--ui-paper-dialog-self-test") < 0 && Array.IndexOf(args, "--ui-cleaning-dialog-self-test") < 0))
                {
                    MessageBox.Show("Program nije pokrenut / Application did not start.\n\n" + ex.Message + "\n\n" + logPath, "RM Reset & Clean", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return 1;
            }
        }

        /// <summary>
        /// Exercises first-run, repeat-run and recovery behaviour of PortableBootstrap inside a new
        /// directory. It opens the real main window after each stage and checks that user data and
        /// the installation id survive. Each failed expectation throws InvalidDataException, which
        /// Main turns into exit code 1.
        /// </summary>
        private static void PortableStartupTest(string executableDirectory, string testRoot)
        {
            string fullRoot = Path.GetFullPath(testRoot);
            // Rejects a drive root. For example, "C:\" has a path root equal to itself, so the
            // test can never fill a whole volume.
            if (Path.GetPathRoot(fullRoot).Equals(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Test root must be a dedicated directory.");
            // The directory must not exist yet, so everything found under it later was created by
            // this test.
            if (Directory.Exists(fullRoot)) throw new InvalidDataException("Test root must not exist before the test.");
            string configRoot = Path.Combine(fullRoot, "config");
            string dataRoot = Path.Combine(fullRoot, "service-data");
            string warning;
            string resources = PortableBootstrap.Prepare(executableDirectory, configRoot, out warning);
            // The separator is appended to the prefix so a sibling folder such as "root-other"
            // does not count as inside "root". A first run must also produce no warning.
            if (warning != null || !resources.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("First-run resources escaped the test directory.");
            string shopPath = Path.Combine(resources, "settings", "shop.json");
            ShopSettings shop = Json.Read<ShopSettings>(File.ReadAllText(shopPath));
            // The first-run sales defaults must be a zero reset price, no issuer public key file
            // and an empty OrderEndpoint. The endpoint is read from the raw JSON object rather
            // than through ShopSettings.
            if (shop.ResetPriceMinor != 0 || File.Exists(Path.Combine(resources, "settings", "issuer-public.xml")) || !string.IsNullOrEmpty(Json.Text(Json.Object(Json.Serializer().DeserializeObject(File.ReadAllText(shopPath))), "OrderEndpoint")))
                throw new InvalidDataException("First-run sales defaults are unsafe.");
            I18n.Load(resources);
            PortableBootstrap.PrepareEngine(Path.Combine(dataRoot, "cache", EngineManager.ArchiveName));
            // The prepared archive's hash must equal EngineManager.ArchiveHash, which proves the
            // embedded copy was written into the test data root.
            if (Files.Hash(Path.Combine(dataRoot, "cache", EngineManager.ArchiveName)) != EngineManager.ArchiveHash)
                throw new InvalidDataException("Embedded EWR was not prepared in the isolated test root.");
            // OnExplicitShutdown keeps the application alive while StartupWindowCheck opens and
            // closes windows several times; otherwise closing the first window could end it.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try
            {
                StartupWindowCheck(resources, dataRoot);
                // The installation id is recorded here so later stages can confirm that neither
                // restart nor recovery changed it.
                string installationId = File.ReadAllText(Path.Combine(dataRoot, "commerce", "installation-id.txt"));
                string preservePath = Path.Combine(dataRoot, "sessions", "preserve.txt");
                File.WriteAllText(preservePath, "existing valid user data", Encoding.UTF8);
                // Saves a valid but changed shop file. The next Prepare must return the same root
                // with no warning and leave the file untouched, which shows that valid settings
                // are kept.
                shop.InstructionsSr = "Sačuvana ispravna podešavanja";
                Files.Atomic(shopPath, Json.Write(shop));
                string savedShop = File.ReadAllText(shopPath);
                string again = PortableBootstrap.Prepare(executableDirectory, configRoot, out warning);
                if (warning != null || again != resources || File.ReadAllText(shopPath) != savedShop) throw new InvalidDataException("Valid settings were overwritten.");
                StartupWindowCheck(again, dataRoot);
                if (File.ReadAllText(preservePath) != "existing valid user data" || File.ReadAllText(Path.Combine(dataRoot, "commerce", "installation-id.txt")) != installationId)
                    throw new InvalidDataException("Existing data changed on startup.");
                // Corrupts the shop file. Recovery must warn, return a different root and leave
                // the corrupt original byte for byte, and the recovered shop must have a zero
                // price so sales are off.
                File.WriteAllText(shopPath, "{ this is invalid shop JSON", Encoding.UTF8);
                string recovered = PortableBootstrap.Prepare(executableDirectory, configRoot, out warning);
                if (string.IsNullOrEmpty(warning) || recovered == resources || File.ReadAllText(shopPath) != "{ this is invalid shop JSON" || Json.Read<ShopSettings>(File.ReadAllText(Path.Combine(recovered, "settings", "shop.json"))).ResetPriceMinor != 0)
                    throw new InvalidDataException("Invalid shop recovery did not preserve original and disable sales.");
                // Exactly one saved original and one recovery report are expected. The original
                // must equal the corrupt text and the report must contain "Reason:".
                string[] originals = Directory.GetFiles(Path.Combine(configRoot, "startup"), "shop-original-*.json");
                string[] reports = Directory.GetFiles(Path.Combine(configRoot, "startup"), "shop-recovery-*.txt");
                if (originals.Length != 1 || reports.Length != 1 || File.ReadAllText(originals[0]) != "{ this is invalid shop JSON" || !File.ReadAllText(reports[0]).Contains("Reason:"))
                    throw new InvalidDataException("Recovery evidence missing.");
                // Translations are reloaded from the recovered root before the window check,
                // because Main does the same after Prepare.
                I18n.Load(recovered);
                StartupWindowCheck(recovered, dataRoot);
                if (File.ReadAllText(preservePath) != "existing valid user data" || File.ReadAllText(Path.Combine(dataRoot, "commerce", "installation-id.txt")) != installationId)
                    throw new InvalidDataException("Existing data changed after recovery.");
                string helperPath = Path.Combine(dataRoot, "cache", EngineManager.ArchiveName);
                // A damaged archive must make PrepareEngine throw InvalidDataException and must
                // stay unchanged. Any other exception type is not caught here and fails the test
                // through the finally.
                File.WriteAllText(helperPath, "damaged helper", Encoding.UTF8);
                bool rejected = false;
                try
                {
                    PortableBootstrap.PrepareEngine(helperPath);
                }
                catch (InvalidDataException)
                {
                    rejected = true;
                }
                if (!rejected || File.ReadAllText(helperPath) != "damaged helper") throw new InvalidDataException("Damaged service helper was silently accepted or overwritten.");
                // The main screen must still open while the helper is damaged, matching Main,
                // which turns that failure into a warning.
                StartupWindowCheck(recovered, dataRoot);
                // Builds a second layout that contains only the two translation files and a
                // corrupt shop file. Recovery must move to a different root and leave the shop
                // file in this layout unmodified.
                string installedRoot = Path.Combine(fullRoot, "installed-simulation");
                Directory.CreateDirectory(Path.Combine(installedRoot, "app"));
                Directory.CreateDirectory(Path.Combine(installedRoot, "settings"));
                File.Copy(Path.Combine(resources, "app", "translations.json"), Path.Combine(installedRoot, "app", "translations.json"));
                File.Copy(Path.Combine(resources, "app", "technical-en.json"), Path.Combine(installedRoot, "app", "technical-en.json"));
                File.WriteAllText(Path.Combine(installedRoot, "settings", "shop.json"), "{ this is invalid shop JSON", Encoding.UTF8);
                string installedWarning;
                string installedResources = PortableBootstrap.Prepare(installedRoot, Path.Combine(fullRoot, "installed-config"), out installedWarning);
                if (string.IsNullOrEmpty(installedWarning) || installedResources == installedRoot || File.ReadAllText(Path.Combine(installedRoot, "settings", "shop.json")) != "{ this is invalid shop JSON")
                    throw new InvalidDataException("Installed invalid shop was modified or recovery failed.");
            }
            finally
            {
                // Shuts the application down even after a failed check, so the process can exit
                // with the error code.
                app.Shutdown();
            }
            Console.WriteLine("PASS: compiled portable EXE opened WPF main screen; first run, valid-data preservation, portable/installed invalid shop recovery, helper failure and isolated paths. No hardware or payment action.");
        }

        /// <summary>
        /// Opens a non-demo LiteWindow on the given roots. It reads the private service field to
        /// check that DataRoot matches (ignoring case) and that ShopReady equals PriceOnRequest,
        /// then shows the window and confirms it loaded.
        /// </summary>
        private static void StartupWindowCheck(string root, string dataRoot)
        {
            LiteWindow window = new LiteWindow(root, false, dataRoot);
            Service service = (Service)typeof(LiteWindow).GetField("service", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
            if (!string.Equals(service.DataRoot, dataRoot, StringComparison.OrdinalIgnoreCase) || service.Commerce.ShopReady != service.Commerce.Settings.PriceOnRequest)
                throw new InvalidDataException("Startup test data root or sales state is unsafe.");
            window.Show();
            DispatcherFrame frame = new DispatcherFrame();
            // The callback is queued at ApplicationIdle, below layout and loading priority. By the
            // time it ends the frame, the window's load work has already run.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            if (!window.IsLoaded || window.Content == null) throw new InvalidDataException("WPF main screen did not open.");
            window.Close();
        }

        /// <summary>
        /// Runs the Checks dialog test in Serbian and then in English in one application. Explicit
        /// shutdown keeps the application alive between the two cases.
        /// </summary>
        private static void PaperDialogSelfTest(string root)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try
            {
                PaperDialogSelfTestCase(root, false);
                PaperDialogSelfTestCase(root, true);
            }
            finally
            {
                app.Shutdown();
            }
            Console.WriteLine("PASS: WPF modal DEMO Checks dialog validated SR and EN direct input, presets, disabled feed and ephemeral nozzle review; no device, print, reset, cleaning or payment call.");
        }

        /// <summary>
        /// Forces the language through both the private field and I18n.Language. The outer idle
        /// callback queues an inner idle callback and then invokes PrintClick. The inner one runs
        /// when the dispatcher is idle again, also inside any nested loop the click starts; it
        /// finds the owned dialog, checks it and closes it in finally, which lets such a call
        /// return.
        /// </summary>
        private static void PaperDialogSelfTestCase(string root, bool forceEnglish)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            LiteWindow owner = new LiteWindow(root, true);
            typeof(LiteWindow).GetField("english", flags).SetValue(owner, forceEnglish);
            I18n.Language = forceEnglish ? "en" : "sr";
            owner.Show();
            ManualResetEventSlim complete = new ManualResetEventSlim(false);
            Exception failure = null;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        Window dialog = null;
                        try
                        {
                            // The dialog is found as the window whose Owner is this owner. A
                            // dialog opened without an owner counts as not opened.
                            dialog = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.Owner == owner);
                            if (dialog == null) throw new InvalidDataException("Checks dialog did not open as a modal owner window.");
                            dialog.UpdateLayout();
                            bool english = (bool)typeof(LiteWindow).GetField("english", flags).GetValue(owner);
                            TextBox count = FindTagged<TextBox>(dialog, "RM.PaperSheetCount");
                            TextBlock validation = FindTagged<TextBlock>(dialog, "RM.PaperValidation");
                            TextBlock disclosure = FindTagged<TextBlock>(dialog, "RM.NozzleDisclosure");
                            // FindTagged searches the visual tree, so these controls exist only
                            // after the UpdateLayout above has built the visuals.
                            if (count == null || validation == null || disclosure == null) throw new InvalidDataException("Paper/nozzle dialog controls are missing.");
                            if (english != forceEnglish) throw new InvalidDataException("Dialog language did not use the isolated test setting.");
                            // Expected messages come from
                            // AddendaCatalogTests.SheetValidationMessage, not from fixed text. The
                            // inputs cover empty, non-numeric, zero, negative, fractional, a value
                            // above the int range and one above the long range.
                            string[] inputs = new string[] { "", "letters", "0", "-1", "1.5", "999999999999", "999999999999999999999999" };
                            foreach (string input in inputs)
                            {
                                count.Text = input;
                                if (validation.Text != AddendaCatalogTests.SheetValidationMessage(input, null, english)) throw new InvalidDataException("Paper validation feedback mismatch for '" + input + "'.");
                            }
                            foreach (int preset in AddendaCatalogTests.PaperPresets)
                            {
                                // The tag is passed as a boxed int, so it matches only an int Tag
                                // of that value and not the string "50", for example.
                                Button presetButton = FindTagged<Button>(dialog, preset);
                                if (presetButton == null) throw new InvalidDataException("Missing paper preset " + preset + ".");
                                presetButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                                if (count.Text != preset.ToString() || validation.Text != AddendaCatalogTests.SheetValidationMessage(count.Text, null, english))
                                    throw new InvalidDataException("Paper preset did not validate: " + preset);
                            }
                            // Both feed buttons must exist and be disabled, and exactly two
                            // buttons in the whole tree may carry either tag, so a hidden enabled
                            // duplicate also fails.
                            Button[] feed = new string[] { "PAPER_FEED_TEST", "PAPER_FEED" }.Select(id => FindTagged<Button>(dialog, id)).ToArray();
                            if (feed.Any(x => x == null || x.IsEnabled) || FindAll<Button>(dialog).Count(x => Equals(x.Tag, "PAPER_FEED_TEST") || Equals(x.Tag, "PAPER_FEED")) != 2)
                                throw new InvalidDataException("Exactly two direct feed controls must remain disabled.");
                            if (feed.Any(x => AutomationProperties.GetAutomationId(x) != Convert.ToString(x.Tag))) throw new InvalidDataException("Feed action identity changed.");
                            if (AutomationProperties.GetName(feed[0]) != (english ? "Paper-feed test" : "Test uvlačenja papira") || AutomationProperties.GetName(feed[1]) != (english ? "Feed / eject one sheet" : "Uvuci / izbaci jedan list"))
                                throw new InvalidDataException("Feed labels are not localized.");
                            // Each feed button's own content must hold an icon Path and a
                            // TextBlock whose text equals its automation name, so the screen and
                            // assistive tools show the same label.
                            if (feed.Any(x => !ContentElements<System.Windows.Shapes.Path>(x.Content).Any() || !ContentElements<TextBlock>(x.Content).Any(t => t.Text == AutomationProperties.GetName(x))))
                                throw new InvalidDataException("Feed button icon or visible label is missing.");
                            Button nozzleRun = FindTagged<Button>(dialog, "NOZZLE_CHECK");
                            if (nozzleRun == null || nozzleRun.IsEnabled || AutomationProperties.GetAutomationId(nozzleRun) != "NOZZLE_CHECK") throw new InvalidDataException("Original nozzle check must stay disabled.");
                            if (!ContentElements<System.Windows.Shapes.Path>(nozzleRun.Content).Any() || !ContentElements<TextBlock>(nozzleRun.Content).Any(t => t.Text == AutomationProperties.GetName(nozzleRun)))
                                throw new InvalidDataException("Nozzle check icon or visible label is missing.");
                            string[] texts = FindAll<TextBlock>(dialog).Select(x => x.Text).ToArray();
                            foreach (string heading in english ? new string[] { "Free checks", "Paper and rollers", "How does the printout look?" } : new string[] { "Besplatne provere", "Papir i valjci", "Kako izgleda otisak?" })
                            {
                                if (!texts.Contains(heading)) throw new InvalidDataException("Paper heading is missing in selected language: " + heading);
                            }
                            // Visible text must never show the internal action identifiers, even
                            // though they are kept as Tag and AutomationId.
                            if (texts.Any(x => x.Contains("PAPER_FEED") || x.Contains("NOZZLE_CHECK"))) throw new InvalidDataException("Development IDs must not be visible in Paper labels.");
                            // Single throws unless the dialog has exactly one ComboBox, so an
                            // extra or missing review box fails the test.
                            ComboBox review = FindAll<ComboBox>(dialog).Single();
                            ComboBoxItem[] items = review.Items.Cast<ComboBoxItem>().ToArray();
                            string[] ids = new string[] { "GOOD", "GAPS", "MISSING_COLOR", "NO_PRINT", "UNSURE" };
                            string[] labels = english ? new string[] { "Pattern is complete", "Gaps are visible", "A color is missing", "No printout", "Not sure" } : new string[] { "Uzorak je potpun", "Vide se prekidi", "Nedostaje boja", "Nema otiska", "Nisam siguran" };
                            // The five choices are checked by position. Each item's Tag and
                            // AutomationId must equal the id at that index and its content must
                            // equal the label at that index, so reordering also fails.
                            if (items.Length != 5 || items.Where((x, i) => !Equals(x.Tag, ids[i]) || AutomationProperties.GetAutomationId(x) != ids[i] || !Equals(x.Content, labels[i])).Any())
                                throw new InvalidDataException("Nozzle review choices or hidden identities changed.");
                            review.SelectedIndex = 1;
                            // Index 1 is the "GAPS" choice. After selecting it, the disclosure
                            // must say the answer is not saved, in the selected language.
                            if (review.SelectedIndex != 1 || string.IsNullOrWhiteSpace(disclosure.Text) || (english ? !disclosure.Text.Contains("not saved") : !disclosure.Text.Contains("ne čuva")))
                                throw new InvalidDataException("Nozzle review is not visibly ephemeral.");
                        }
                        catch (Exception ex)
                        {
                            // The failure is stored instead of thrown here, because an exception
                            // inside the dispatcher callback would not reach this method. It is
                            // rethrown after the frame ends.
                            failure = ex;
                        }
                        finally
                        {
                            if (dialog != null) dialog.Close();
                            complete.Set();
                        }
                    }));
                    // Private handlers are reached by name through reflection. The sender and
                    // arguments mimic a click coming from the owner window.
                    typeof(LiteWindow).GetMethod("PrintClick", flags).Invoke(owner, new object[] { owner, new RoutedEventArgs(ButtonBase.ClickEvent) });
                }
                catch (Exception ex)
                {
                    // If the click itself throws, the completion signal is set here too, so the
                    // wait below ends at once instead of timing out.
                    failure = ex;
                    complete.Set();
                }
            }));
            DispatcherFrame frame = new DispatcherFrame();
            // Ticks every 25 ms and gives up after 400 ticks, about ten seconds. Whichever comes
            // first, completion or the limit, ends the nested frame.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            int ticks = 0;
            timer.Tick += delegate
            {
                if (complete.IsSet || ++ticks > 400)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            // A timeout and a failed check get separate messages. The original failure is kept as
            // the inner exception.
            if (!complete.IsSet) throw new TimeoutException("Paper dialog WPF completion signal was not received.");
            if (failure != null) throw new InvalidDataException("Paper dialog WPF self-test failed.", failure);
            owner.Close();
        }

        /// <summary>
        /// Runs the Cleaning dialog test in Serbian and then in English in one application, which
        /// is shut down even if a case fails.
        /// </summary>
        private static void CleaningDialogSelfTest(string root)
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try
            {
                CleaningDialogSelfTestCase(root, false);
                CleaningDialogSelfTestCase(root, true);
            }
            finally
            {
                app.Shutdown();
            }
            Console.WriteLine("PASS: WPF modal DEMO Cleaning dialog shows seven SR/EN options in three sections; direct run stays disabled. No device, print, reset, cleaning or payment call.");
        }

        /// <summary>
        /// Follows the same nested idle-callback and timed-frame pattern as the paper case, but
        /// triggers CleaningClick and checks the sections, rows and the disabled run button.
        /// </summary>
        private static void CleaningDialogSelfTestCase(string root, bool forceEnglish)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            LiteWindow owner = new LiteWindow(root, true);
            typeof(LiteWindow).GetField("english", flags).SetValue(owner, forceEnglish);
            I18n.Language = forceEnglish ? "en" : "sr";
            owner.Show();
            ManualResetEventSlim complete = new ManualResetEventSlim(false);
            Exception failure = null;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        Window dialog = null;
                        try
                        {
                            dialog = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.Owner == owner);
                            if (dialog == null) throw new InvalidDataException("Cleaning dialog did not open as a modal owner window.");
                            dialog.UpdateLayout();
                            ListBox[] sections = FindAll<ListBox>(dialog).ToArray();
                            // Expects three ListBox sections whose item counts add up to the
                            // length of LiteWindow.CleaningRows, so a row that is missing or added
                            // fails.
                            if (sections.Length != 3 || sections.Sum(x => x.Items.Count) != LiteWindow.CleaningRows.Length) throw new InvalidDataException("Cleaning sections or rows are missing.");
                            ListBoxItem[] rows = sections.SelectMany(x => x.Items.Cast<ListBoxItem>()).ToArray();
                            // The ids are compared as sorted sequences, so rows may move between
                            // sections or change order, but a duplicate or a changed id fails.
                            if (!rows.Select(x => Convert.ToString(x.Tag)).OrderBy(x => x).SequenceEqual(LiteWindow.CleaningRows.Select(x => x.Id).OrderBy(x => x)))
                                throw new InvalidDataException("Cleaning row identities changed.");
                            for (int i = 0; i < rows.Length; i++)
                            {
                                ListBoxItem row = rows[i];
                                // Single throws if the row's tag matches no entry, or more than
                                // one entry, in CleaningRows.
                                LiteWindow.AddendumRow expectedRow = LiteWindow.CleaningRows.Single(x => x.Id == Convert.ToString(row.Tag));
                                string expected = forceEnglish ? expectedRow.En : expectedRow.Sr;
                                // Each row's AutomationId, its automation name, a visible
                                // TextBlock with the expected label and an icon Path must all
                                // agree with the catalogue entry for the forced language.
                                if (AutomationProperties.GetAutomationId(row) != expectedRow.Id || AutomationProperties.GetName(row) != expected || !ContentElements<TextBlock>(row.Content).Any(x => x.Text == expected) || !ContentElements<System.Windows.Shapes.Path>(row.Content).Any())
                                    throw new InvalidDataException("Cleaning row label, icon or hidden identity changed.");
                            }
                            string[] texts = FindAll<TextBlock>(dialog).Select(x => x.Text).ToArray();
                            foreach (string heading in forceEnglish ? new string[] { "Head cleaning", "Ink charge", "Advanced maintenance" } : new string[] { "Čišćenje glave", "Punjenje mastilom", "Napredno održavanje" })
                            {
                                if (!texts.Contains(heading)) throw new InvalidDataException("Cleaning heading is missing in selected language: " + heading);
                            }
                            // Visible text must not contain the prefixes of internal cleaning or
                            // charge identifiers.
                            if (texts.Any(x => x.Contains("CLEAN_") || x.Contains("CHARGE_"))) throw new InvalidDataException("Development IDs must not be visible in Cleaning labels.");
                            Button run = FindTagged<Button>(dialog, "CLEANING_RUN");
                            // The direct run button must exist, be disabled and keep its
                            // automation id and localized name, so no cleaning can start from this
                            // dialog.
                            if (run == null || run.IsEnabled || AutomationProperties.GetAutomationId(run) != "CLEANING_RUN" || AutomationProperties.GetName(run) != (forceEnglish ? "Run selected operation" : "Pokreni izabranu radnju"))
                                throw new InvalidDataException("Direct cleaning run is not visibly disabled.");
                            if (!ContentElements<System.Windows.Shapes.Path>(run.Content).Any() || !ContentElements<TextBlock>(run.Content).Any(x => x.Text == AutomationProperties.GetName(run)))
                                throw new InvalidDataException("Cleaning button icon or visible label is missing.");
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            if (dialog != null) dialog.Close();
                            complete.Set();
                        }
                    }));
                    typeof(LiteWindow).GetMethod("CleaningClick", flags).Invoke(owner, new object[] { owner, new RoutedEventArgs(ButtonBase.ClickEvent) });
                }
                catch (Exception ex)
                {
                    failure = ex;
                    complete.Set();
                }
            }));
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            int ticks = 0;
            timer.Tick += delegate
            {
                if (complete.IsSet || ++ticks > 400)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            if (!complete.IsSet) throw new TimeoutException("Cleaning dialog WPF completion signal was not received.");
            if (failure != null) throw new InvalidDataException("Cleaning dialog WPF self-test failed.", failure);
            owner.Close();
        }

        /// <summary>
        /// Returns the first match in depth-first visual-tree order, or null. static Equals
        /// compares boxed values, so the type of the tag matters as well as its value.
        /// </summary>
        private static T FindTagged<T>(DependencyObject root, object tag) where T : FrameworkElement
        {
            return FindAll<T>(root).FirstOrDefault(x => Equals(x.Tag, tag));
        }

        /// <summary>
        /// Walks the logical content rather than the visual tree, so it works before templates are
        /// applied. It yields the object itself if it is a T, then recurses into Panel children and
        /// ContentControl content; plain strings yield nothing.
        /// </summary>
        private static IEnumerable<T> ContentElements<T>(object content) where T : class
        {
            T self = content as T;
            if (self != null) yield return self;
            Panel panel = content as Panel;
            if (panel != null)
            {
                foreach (UIElement child in panel.Children)
                {
                    foreach (T item in ContentElements<T>(child)) yield return item;
                }
            }
            ContentControl control = content as ContentControl;
            if (control != null)
            {
                foreach (T item in ContentElements<T>(control.Content)) yield return item;
            }
        }

        /// <summary>
        /// Collects every T in the visual tree under root, root included, in pre-order. Elements
        /// whose visuals have not been built yet are not found.
        /// </summary>
        private static IEnumerable<T> FindAll<T>(DependencyObject root) where T : DependencyObject
        {
            List<T> result = new List<T>();
            Collect(root, result);
            return result;
        }

        private static void Collect<T>(DependencyObject node, List<T> result) where T : DependencyObject
        {
            // A null node ends the recursion quietly, so callers may pass any dependency object
            // without checking it.
            if (node == null) return;
            T match = node as T;
            if (match != null) result.Add(match);
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) Collect(VisualTreeHelper.GetChild(node, i), result);
        }

        /// <summary>
        /// Runs a nested frame until the gate's ticket has grown past beforeTicket, done returns
        /// true and the gate is no longer busy, or until 250 ticks of 20 ms (about five seconds)
        /// pass.
        /// </summary>
        private static void Pump(LiteWindow window, BindingFlags flags, int beforeTicket, Func<bool> done)
        {
            LiteOperationGate gate = (LiteOperationGate)typeof(LiteWindow).GetField("gate", flags).GetValue(window);
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            int ticks = 0;
            timer.Tick += delegate
            {
                if ((gate.Ticket > beforeTicket && done() && !gate.Busy) || ++ticks > 250)
                {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            // The condition is checked again after the frame ends. If the loop stopped only
            // because of the tick limit, this throws instead of letting the flow test go on with
            // incomplete state.
            if (gate.Ticket <= beforeTicket || !done() || gate.Busy) throw new InvalidDataException("WPF postcondition did not complete.");
        }
    }
}
