/*
 * Builds and refreshes the simple-mode monitor view of this window. That view has a banner asking
 * for a printer power cycle, percentage rings for waste-ink counters, ink tank gauges and a grid
 * of device facts; the file also builds a consent dialog that gates a reset and a mailto link for
 * an activation request. RenderSimpleDevice clears and refills the simpleMeters and simpleMonitor
 * panels from a snapshot taken from SimpleDisplayRecord or simpleLatestRead, so it can run again
 * after every reading. BuildSimpleRestartBanner must run before UpdateSimpleRestartBanner has any
 * effect, because the update returns early while the banner field is null. MonitorRing,
 * MonitorFact, FormButton and InkAccent only create elements or return values and keep no state of
 * their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxdaDor
{
    public sealed partial class LiteWindow : Window
    {
        /// <summary>
        /// Creates a form button where primary selects the filled style and false the light
        /// outlined style; callers attach their own handlers, automation ids and enabled state.
        /// </summary>
        private Button FormButton(string text, bool primary)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 8, 0, 0),
                Background = Color(primary ? "#1765DA" : "#EFF4FB"),
                Foreground = primary ? Brushes.White : Color("#163A70"),
                BorderBrush = Color(primary ? "#1765DA" : "#D8E3F0"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
        }

        private Border BuildSimpleRestartBanner()
        {
            // The title and hint blocks start empty and are kept in fields, so
            // UpdateSimpleRestartBanner can rewrite their text later without rebuilding the
            // banner.
            simpleRestartTitle = SimpleText("", 19, "#713C08");
            simpleRestartTitle.FontWeight = FontWeights.Bold;
            simpleRestartHint = SimpleText("", 13, "#713C08");
            StackPanel panel = new StackPanel();
            panel.Children.Add(simpleRestartTitle);
            panel.Children.Add(simpleRestartHint);
            // The banner starts collapsed, and only UpdateSimpleRestartBanner changes its
            // visibility; the border thickness draws just a bottom line.
            simpleRestart = new Border
            {
                Background = Color("#FFF0CC"),
                BorderBrush = Color("#EDA940"),
                BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(24, 12, 24, 12),
                Child = panel,
                Visibility = Visibility.Collapsed
            };
            // A fixed automation id lets UI automation find the banner regardless of its current
            // text.
            AutomationProperties.SetAutomationId(simpleRestart, "RmRestartBanner");
            return simpleRestart;
        }

        private void UpdateSimpleRestartBanner()
        {
            // Nothing to update until BuildSimpleRestartBanner has stored the banner, so calls
            // made before the layout exists are harmless no-ops.
            if (simpleRestart == null)
                return;
            // Visibility follows SimplePending alone; the resumed case below changes only the
            // text, not whether the banner shows.
            simpleRestart.Visibility = SimplePending
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The default power-cycle wording is written on every call, so a later call with
            // SimpleResumedPending false restores it after the resumed wording was shown.
            simpleRestartTitle.Text = T(
                "ISKLJUČI I PONOVO UKLJUČI ŠTAMPAČ",
                "TURN THE PRINTER OFF AND ON");
            simpleRestartHint.Text = T(
                "Ugasi ga tasterom, sačekaj 10–15 sekundi i uključi. " +
                "Zatim izaberi „Proveri posle paljenja“ u koraku 3.",
                "Use its power button, wait 10–15 seconds, then turn it on. " +
                "Choose “Verify after power-on” in step 3.");
            // For a resumed operation, both texts are overwritten: the hint names the record's
            // time, using UpdatedUtc when set and CreatedUtc otherwise, and says only a reading
            // was done now and no new reset was started.
            if (SimpleResumedPending)
            {
                simpleRestartTitle.Text = T(
                    "RANIJI POSTUPAK ČEKA PROVERU",
                    "EARLIER OPERATION NEEDS VERIFICATION");
                simpleRestartHint.Text = T(
                    "Zapis od ", "Record from ") + FormatTime(
                        record.UpdatedUtc ?? record.CreatedUtc) +
                    Environment.NewLine + T(
                        "Sada je urađeno samo očitavanje — novi reset NIJE pokrenut. " +
                        "Isključi i ponovo uključi štampač, pa izaberi korak 3. " +
                        "Ako si ga već ugasio i uključio posle tog postupka, " +
                        "pređi odmah na korak 3.",
                        "Only a reading was performed now — NO new reset was started. " +
                        "Turn the printer off and on, then choose step 3. " +
                        "If you have already power-cycled it since that operation, " +
                        "go straight to step 3.");
            }
        }

        /// <summary>
        /// Converts a usage row to a ring percentage, or null when it cannot be shown as one: null
        /// row, blank Usage text, Usage without a percent sign, or Percent that is NaN, infinite or
        /// negative. Valid values are clamped to 0..100, so 137.5 becomes 100 and 42 stays 42. Null
        /// makes the caller show a dash instead of a misleading 0%.
        /// </summary>
        internal static double? SimpleMeterValue(UsageRow usage)
        {
            if (usage == null || string.IsNullOrWhiteSpace(usage.Usage) ||
                !usage.Usage.Contains("%") || double.IsNaN(usage.Percent) ||
                double.IsInfinity(usage.Percent) || usage.Percent < 0)
                return null;
            return Math.Max(0, Math.Min(100, usage.Percent));
        }

        /// <summary>
        /// Draws a 124 by 124 ring: a grey full track, an accent arc proportional to percent, and
        /// the text centred on top. A null or zero percent draws only the track.
        /// </summary>
        private FrameworkElement MonitorRing(double? percent, string text, string accent)
        {
            Grid grid = new Grid { Width = 124, Height = 124, Margin = new Thickness(0, 8, 0, 8) };
            grid.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Stroke = Color("#E4EBF3"), StrokeThickness = 10,
                Margin = new Thickness(6)
            });
            if (percent.HasValue && percent.Value > 0)
            {
                // An arc segment whose end equals its start draws nothing, so 100% or more is
                // drawn as a full accent ellipse instead of an arc.
                if (percent.Value >= 100)
                    grid.Children.Add(new System.Windows.Shapes.Ellipse
                    {
                        Stroke = Color(accent), StrokeThickness = 10,
                        Margin = new Thickness(6)
                    });
                else
                {
                    // Converts percent to radians and places the end point on a radius-50 circle
                    // centred at (62,62), measured clockwise from the top. Example: 25% gives
                    // angle π/2 and end (112,62), the rightmost point; 50% gives (62,112), the
                    // bottom.
                    double angle = percent.Value / 100.0 * Math.PI * 2;
                    Point end = new Point(62 + 50 * Math.Sin(angle), 62 - 50 * Math.Cos(angle));
                    PathFigure figure = new PathFigure { StartPoint = new Point(62, 12) };
                    // The large-arc flag is set when the angle exceeds π (more than 50%), so the
                    // longer of the two possible arcs between start and end is drawn; without it,
                    // 75% would render as a quarter arc.
                    figure.Segments.Add(new ArcSegment(
                        end, new Size(50, 50), 0, angle > Math.PI,
                        SweepDirection.Clockwise, true));
                    PathGeometry geometry = new PathGeometry();
                    geometry.Figures.Add(figure);
                    grid.Children.Add(new System.Windows.Shapes.Path
                    {
                        Data = geometry, Stroke = Color(accent),
                        StrokeThickness = 10,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    });
                }
            }
            grid.Children.Add(new TextBlock
            {
                Text = text, FontSize = 29, FontWeight = FontWeights.Bold,
                Foreground = Color(accent),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The ring's automation name is its visible text, so a reading like the usage string
            // or the dash is what assistive tools report.
            AutomationProperties.SetName(grid, text);
            return grid;
        }

        /// <summary>
        /// Builds a fact tile: small label, semibold value, and a note line that is added only when
        /// note is neither null nor empty.
        /// </summary>
        private Border MonitorFact(string label, string value, string note)
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(SimpleText(label, 11, "#52647B"));
            TextBlock valueText = SimpleText(value, 15, "#173555");
            valueText.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(valueText);
            if (!string.IsNullOrEmpty(note))
                panel.Children.Add(SimpleText(note, 11, "#52647B"));
            return new Border
            {
                Child = panel, Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(8),
                Background = Color("#F2F6FB"), Margin = new Thickness(3)
            };
        }

        /// <summary>
        /// Maps an ink name to an accent hex colour by exact, case-sensitive match; three black
        /// variants share one colour, and any unlisted name falls back to a muted default.
        /// </summary>
        private static string InkAccent(string name)
        {
            switch (name)
            {
                case "Black":
                case "Photo Black":
                case "Matte Black":
                    return "#263445";
                case "Cyan":
                    return "#069EC7";
                case "Magenta":
                    return "#D6468D";
                case "Yellow":
                    return "#DCA714";
                case "Light Cyan":
                    return "#5ABFD8";
                case "Light Magenta":
                    return "#DB83B0";
                default:
                    return "#6584A1";
            }
        }

        private void RenderSimpleDevice()
        {
            // Rendering waits until both panels have been built; before that, calls do nothing.
            if (simpleMeters == null || simpleMonitor == null)
                return;
            // Both panels are cleared first, so calling this repeatedly replaces the view rather
            // than appending to it.
            simpleMeters.Children.Clear();
            simpleMonitor.Children.Clear();
            SessionRecord display = SimpleDisplayRecord;
            // Chooses the snapshot to show. When a resumed operation is pending and a latest read
            // exists, that read's Before is used. Otherwise the display record's After is used,
            // falling back to its Before, and the result is null when there is no display record.
            Snapshot visible = SimpleResumedPending && simpleLatestRead != null
                ? simpleLatestRead.Before
                : display == null ? null : display.After ?? display.Before;
            // identity is only overwritten when a display record exists; otherwise it keeps
            // whatever text it already had.
            if (display != null)
                identity.Text = display.Model;
            // With a record, the details show the serial followed by counter.Text on a new line;
            // without one, a waiting message is shown.
            simpleDeviceDetails.Text = display == null
                ? T("Podaci će se pojaviti posle očitavanja.", "Details appear after reading.")
                : T("Serijski broj: ", "Serial: ") + display.Serial +
                Environment.NewLine + counter.Text;

            state.Foreground = Color("#BAD0E5");
            // With no snapshot, placeholder headings, an empty ring and hints are shown. The
            // method returns before the waste, ink and fact sections are built. The state line
            // reflects gate.Busy so an in-progress reading is distinguished from idle waiting.
            if (visible == null)
            {
                state.Text = gate.Busy
                    ? T("● Očitavanje je u toku…", "● Reading in progress…")
                    : T("○ Čeka očitavanje", "○ Awaiting a reading");
                simpleMeters.Children.Add(SimpleText(
                    T("PREGLED BROJAČA", "COUNTER OVERVIEW"), 12, "#173555"));
                simpleMeters.Children.Add(MonitorRing(null, "—", "#91A3B6"));
                simpleMeters.Children.Add(SimpleText(
                    T("Izaberi USB štampač da prikažemo stvarne podatke.",
                      "Select a USB printer to display reported data."),
                    13, "#52647B"));
                simpleMonitor.Children.Add(SimpleText(
                    T("PODACI O UREĐAJU", "DEVICE INFORMATION"), 12, "#173555"));
                simpleMonitor.Children.Add(SimpleText(
                    T("Nema trenutnog očitavanja. Prethodni nalazi ostaju u Istoriji.",
                      "No current reading. Previous results remain in History."),
                    13, "#52647B"));
                return;
            }

            // Parser.OperationalState decides between the ready wording and the attention wording;
            // the attention case appends the raw reported state text.
            bool normal = Parser.OperationalState(visible.State);
            state.Text = normal
                ? T("● SPREMAN · očitani status", "● READY · reported status")
                : T("! POTREBNA PROVERA · ", "! ATTENTION NEEDED · ") + visible.State;
            // The final reading time is appended only when there is no active record but a
            // completed one exists.
            if (record == null && simpleCompleted != null)
                state.Text += Environment.NewLine + T(
                    "Završno očitavanje: ", "Final reading: ") + FormatTime(visible.AtUtc);
            state.Foreground = Color(normal ? "#7DE1CD" : "#FFD598");

            simpleMeters.Children.Add(SimpleText(
                T("OTPADNO MASTILO", "WASTE INK"), 12, "#173555"));
            // Waste-ink rows come from the snapshot's Usages. A null or empty list shows an
            // unavailable note instead of rings, so a missing counter is never drawn as 0%.
            List<UsageRow> wasteRows = visible.Usages;
            if (wasteRows == null || wasteRows.Count == 0)
                simpleMeters.Children.Add(SimpleText(T(
                    "Nije dostupno · profil ne prijavljuje procenat.",
                    "Unavailable · this profile does not report a percentage."),
                    14, "#52647B"));
            else
            {
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                for (int index = 0; index < wasteRows.Count; index++)
                {
                    // A new grid row is added on every even index, so three counters create two
                    // rows, with the third card alone in row 1, column 0.
                    if (index % 2 == 0)
                        grid.RowDefinitions.Add(new RowDefinition());
                    UsageRow usage = wasteRows[index];
                    double? percent = SimpleMeterValue(usage);
                    // Accent and status share thresholds: null is grey "not reported", 100 or more
                    // is limit reached, 80 or more is nearing the limit, and anything lower is
                    // below the limit. For example, 85 selects the nearing colour and wording.
                    string accent = percent == null ? "#64748B" :
                        percent.Value >= 100 ? "#C23232" :
                        percent.Value >= 80 ? "#B96A09" : "#07847C";
                    StackPanel cell = new StackPanel();
                    TextBlock head = SimpleText(
                        T("BROJAČ ", "COUNTER ") + (index + 1), 11, "#52647B");
                    head.TextAlignment = TextAlignment.Center;
                    cell.Children.Add(head);
                    // The ring's text is the row's own Usage string, not the clamped number, while
                    // the arc length uses the clamped value.
                    cell.Children.Add(MonitorRing(
                        percent, percent == null ? "—" : usage.Usage, accent));
                    TextBlock status = SimpleText(percent == null
                        ? T("Nije očitano", "Not reported")
                        : percent.Value >= 100
                            ? T("Dostignut limit", "Limit reached")
                            : percent.Value >= 80
                                ? T("Blizu limita", "Nearing limit")
                                : T("Ispod limita", "Below limit"), 12, accent);
                    status.TextAlignment = TextAlignment.Center;
                    cell.Children.Add(status);
                    TextBlock label = SimpleText(usage.Detail ?? "", 11, "#52647B");
                    label.TextAlignment = TextAlignment.Center;
                    cell.Children.Add(label);
                    Border card = new Border
                    {
                        Background = Color("#F5F8FC"), Padding = new Thickness(6, 8, 6, 8),
                        CornerRadius = new CornerRadius(12), Margin = new Thickness(3),
                        Child = cell
                    };
                    // Cards are placed row-major in two columns: index 3 goes to row 1, column 1,
                    // and index 4 to row 2, column 0.
                    Grid.SetRow(card, index / 2);
                    Grid.SetColumn(card, index % 2);
                    grid.Children.Add(card);
                }
                simpleMeters.Children.Add(grid);
            }
            simpleMeters.Children.Add(SimpleText(T(
                "Softverski brojači · ne mere fizičku napunjenost jastučića.",
                "Software counters · not physical measurements of the pads."),
                11, "#52647B"));
            simpleMeters.Children.Add(SimpleText(T(
                "Prikaz može biti delimičan. Platen i ostali brojači bez poznatog " +
                "procenta nisu prikazani kao 0%.",
                "Coverage may be partial. Platen and other counters without a " +
                "known percentage are not shown as 0%."), 11, "#52647B"));

            simpleMonitor.Children.Add(SimpleText(
                T("MASTILO · PODACI ŠTAMPAČA", "INK · PRINTER-REPORTED DATA"), 12, "#173555"));
            // The entry named "Maint. box" is excluded from the ink tanks and reported separately
            // further down. When no ink remains, four placeholder inks with status UNKNOWN are
            // added so the section still shows the expected colours, each marked unavailable.
            List<ConsumableReading> allInk = visible.Consumables == null
                ? new List<ConsumableReading>()
                : visible.Consumables.Where(x => x.Name != "Maint. box").ToList();
            if (allInk.Count == 0)
                foreach (string expected in new[] { "Black", "Cyan", "Magenta", "Yellow" })
                    allInk.Add(new ConsumableReading { Name = expected, Status = "UNKNOWN" });
            // Up to four inks fit in one row with one column each; five or more wrap into three
            // columns, so six inks form two rows of three.
            UniformGrid inkGrid = new UniformGrid
            {
                Columns = allInk.Count <= 4 ? allInk.Count : 3
            };
            foreach (ConsumableReading ink in allInk)
            {
                // A level counts as known only when it is present and within 0..100; anything else
                // shows a dash in the tank and an unavailable line.
                bool known = ink.Percent.HasValue && ink.Percent.Value >= 0 &&
                             ink.Percent.Value <= 100;
                StackPanel panel = new StackPanel { Margin = new Thickness(3) };
                Grid tankGrid = new Grid
                {
                    Width = 34, Height = 44, Background = Color("#E6EDF5"),
                    Margin = new Thickness(0, 4, 0, 5), ClipToBounds = true
                };
                // The fill height is proportional to the 44-pixel tank and bottom-aligned, so 50%
                // draws 22 pixels from the bottom; ClipToBounds on the tank keeps the fill inside
                // it.
                if (known)
                    tankGrid.Children.Add(new Border
                    {
                        Height = 44 * ink.Percent.Value / 100.0,
                        VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                        Background = Color(InkAccent(ink.Name))
                    });
                else
                    tankGrid.Children.Add(new TextBlock
                    {
                        Text = "—", Foreground = Color("#7B8EA4"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                panel.Children.Add(tankGrid);
                // Only the four base ink names get localized labels; any other name is shown
                // exactly as reported.
                string displayName = ink.Name == "Black" ? T("Crna", "Black")
                    : ink.Name == "Cyan" ? T("Cijan", "Cyan")
                    : ink.Name == "Magenta" ? "Magenta"
                    : ink.Name == "Yellow" ? T("Žuta", "Yellow") : ink.Name;
                TextBlock inkName = SimpleText(displayName, 11, "#173555");
                inkName.TextAlignment = TextAlignment.Center;
                panel.Children.Add(inkName);
                TextBlock percentLine = SimpleText(
                    known ? ink.Percent.Value + "%" : T("Nije dostupno", "Unavailable"),
                    11, "#52647B");
                percentLine.TextAlignment = TextAlignment.Center;
                panel.Children.Add(percentLine);
                inkGrid.Children.Add(panel);
            }
            simpleMonitor.Children.Add(inkGrid);
            simpleMonitor.Children.Add(SimpleText(T(
                "Prikazuju se samo prijavljene vrednosti. Nivo u rezervoarima " +
                "proveri i vizuelno.",
                "Only reported levels are shown. Also check the tanks visually."),
                11, "#52647B"));

            // Facts are laid out in a two-column grid. The printed-pages tile always shows
            // unavailable, because no value is read for it here.
            UniformGrid facts = new UniformGrid
            {
                Columns = 2, Margin = new Thickness(0, 8, 0, 0)
            };
            facts.Children.Add(MonitorFact(
                T("SERIJSKI BROJ", "SERIAL NUMBER"), display.Serial, ""));
            facts.Children.Add(MonitorFact(
                T("POSLEDNJE OČITAVANJE", "LAST READING"), FormatTime(visible.AtUtc),
                T("Sačuvani snimak stanja", "Saved status snapshot")));
            facts.Children.Add(MonitorFact(
                T("ODŠTAMPANE STRANICE", "PRINTED PAGES"),
                T("Nije dostupno", "Unavailable"),
                T("Ovo izdanje ne očitava taj brojač.",
                  "This release does not read this counter.")));
            DeviceInfo session = display.Device;
            // The connection tile shows the USB index of the display record's device, or a dash
            // when the record has no device.
            facts.Children.Add(MonitorFact(
                T("VEZA PRI OČITAVANJU", "CONNECTION AT READING"),
                session == null ? "—" : "USB #" + session.Index,
                T("Epson USBPRINT", "Epson USBPRINT")));
            simpleMonitor.Children.Add(facts);
            // The maintenance line appears only when a "Maint. box" entry exists, showing its
            // percent when present and otherwise its status text.
            ConsumableReading maintenance = visible.Consumables == null ? null :
                visible.Consumables.FirstOrDefault(x => x.Name == "Maint. box");
            if (maintenance != null)
                simpleMonitor.Children.Add(SimpleText(
                    T("Maintenance kutija · prijavljeno: ", "Maintenance box · reported: ") +
                    (maintenance.Percent.HasValue
                        ? maintenance.Percent.Value + "%"
                        : maintenance.Status), 12, "#52647B"));
            // The verification record to compare is simpleCompleted when no record is active and
            // simpleLastVerified otherwise. Its time is shown only when both serial and model
            // match the displayed device; any mismatch or null falls back to the "none in local
            // records" text.
            SessionRecord displayed = record == null
                ? simpleCompleted
                : simpleLastVerified;
            bool match = displayed != null && displayed.Serial == display.Serial &&
                         displayed.Model == display.Model;
            simpleMonitor.Children.Add(SimpleText(
                T("Poslednja potvrđena RM provera: ", "Last verified RM operation: ") +
                (match ? FormatTime(displayed.UpdatedUtc)
                       : T("nema u lokalnoj evidenciji", "none in local records")),
                11, "#52647B"));
        }

        /// <summary>
        /// Builds, but does not show, the reset consent dialog for record r. The only path that
        /// sets DialogResult to true is the start button, and it requires the service checkbox to
        /// be ticked and a non-blank serial.
        /// </summary>
        private Window BuildSimpleConsent(SessionRecord r)
        {
            Window window = Dialog(
                T("Potvrdi reset", "Confirm reset"), 570, 530);
            BrandTheme.Install(window);
            window.Background = Color("#F2F6FC");
            StackPanel stack = new StackPanel { Margin = new Thickness(24) };
            stack.Children.Add(SimpleText(
                T("Spremno za reset", "Ready to reset"), 24, "#163A70"));
            stack.Children.Add(SimpleText(r.Model, 20, "#163A70"));
            stack.Children.Add(SimpleText(
                T("Uređaj je prepoznat automatski. Pre upisa program ponovo proverava njegov identitet.",
                  "The printer was identified automatically. Its identity is checked again before writing."),
                13, "#52647B"));
            TextBlock warningText = SimpleText(
                T("Reset menja brojače. Jastučići i odvod moraju prethodno biti fizički servisirani.",
                  "Reset changes counters. The pads and drain must have been physically serviced."), 14, "#713C08");
            stack.Children.Add(new Border
            {
                Child = warningText,
                Padding = new Thickness(14), Background = Color("#FFF0CC"),
                CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 8, 0, 12)
            });
            // An extra note appears when LitePolicy reports the counters are already at reset
            // values, since repeating the reset consumes a new code.
            if (LitePolicy.AlreadyAtResetValues(r))
                stack.Children.Add(SimpleText(
                    T("Brojači su već resetovani. Ponovna proba troši novi kod.",
                      "Counters are already reset. A repeat trial consumes a new code."),
                    13, "#713C08"));
            CheckBox serviced = new CheckBox
            {
                Content = SimpleText(
                    T("Potvrđujem da su jastučići i odvod fizički očišćeni ili zamenjeni.",
                      "I confirm that the pads and drain have been physically cleaned or replaced."),
                    14, "#163A70"),
                Margin = new Thickness(0, 6, 0, 12)
            };
            AutomationProperties.SetAutomationId(serviced, "RmPhysicalService");
            stack.Children.Add(serviced);
            Button start = FormButton(T("Pokreni reset", "Start reset"), true);
            // Start begins disabled and is enabled only by the checkbox handler below, which also
            // requires a serial.
            start.IsEnabled = false;
            AutomationProperties.SetAutomationId(start, "RmConfirmReset");
            // Checking the box enables start only when r.Serial is not blank; unchecking always
            // disables it again.
            serviced.Checked += delegate { start.IsEnabled = !string.IsNullOrWhiteSpace(r.Serial); };
            serviced.Unchecked += delegate { start.IsEnabled = false; };
            start.Click += delegate
            {
                // Both conditions are checked again on click, so a true DialogResult is never
                // produced without consent and a serial. Setting DialogResult closes a window
                // shown with ShowDialog.
                if (serviced.IsChecked == true && !string.IsNullOrWhiteSpace(r.Serial))
                    window.DialogResult = true;
            };
            stack.Children.Add(start);
            Button cancel = FormButton(T("Odustani", "Cancel"), false);
            // IsCancel lets Escape or this button close the dialog without a true result.
            cancel.IsCancel = true;
            stack.Children.Add(cancel);
            // The serial is also kept in a collapsed expander, so it stays available without
            // crowding the confirmation text.
            Expander details = new Expander
            {
                Header = T("Detalji uređaja", "Device details"),
                Content = SimpleText(
                    T("Serijski broj: ", "Serial: ") + r.Serial, 13, "#52647B"),
                Margin = new Thickness(0, 12, 0, 0)
            };
            stack.Children.Add(details);
            window.Content = new ScrollViewer
            {
                Background = Color("#F2F6FC"), Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            return window;
        }

        /// <summary>
        /// Builds a mailto URI for an activation request after calling OrderBridgeClient.CheckEmail
        /// on the contact. The body holds a reply-address line with the trimmed contact, a blank
        /// line, then RequestExchange.Message for the request JSON. en selects the English or
        /// Serbian wording for both the prefix and the subject. Uri.EscapeDataString
        /// percent-encodes subject and body, so spaces become %20 and each CR LF becomes %0D%0A and
        /// survives inside the URI.
        /// </summary>
        internal static string SimpleMailUri(string json, string contact, bool en)
        {
            OrderBridgeClient.CheckEmail(contact);
            string body = (en ? "Reply email: " : "Mejl za odgovor: ") +
                contact.Trim() + "\r\n\r\n" + RequestExchange.Message(json, en);
            return "mailto:activation@vendor.example?subject=" +
                Uri.EscapeDataString("RM Reset Lite — " +
                    (en ? "Activation request" : "Zahtev za aktivaciju")) +
                "&body=" + Uri.EscapeDataString(body);
        }
    }
}
