/*
 * Builds and draws a one-sheet printer status and print-test report from a session record.
 * CanCreate decides whether a record holds a usable reading, and Create copies that reading into
 * an InfoPageData with formatted counter and ink lines. SetBefore and SetAfter then store the
 * readings taken around a print test and move TestOutcome from its NOT_RUN default to
 * AWAITING_OUTPUT, then to COMPLETED or PARTIAL_OUTPUT. Draw lays the data out with GDI+ at fixed
 * coordinates, followed by a colour grid pattern and a footer. Outcome, Facts and PageCountText
 * produce English or alternative-language text, chosen by the English flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxdaDor {
    /// <summary>
    /// Mutable state for one report, filled by Create and updated by SetBefore and SetAfter. Draw
    /// reads it to render the sheet.
    /// </summary>
    public sealed class InfoPageData {
        public string Model, Serial, ReadAt, State;
        public string BeforeState, Workflow;
        public string[] Counters, Ink;
        public bool Verified, English;
        /// <summary>
        /// BeforeReset and AfterReset are set only for verified records. BeforeTest and AfterTest
        /// hold the readings around the print test, and a null value is drawn as "Not read".
        /// </summary>
        public Snapshot BeforeReset, AfterReset, BeforeTest, AfterTest;
        public string TestOutcome = "NOT_RUN";
        /// <summary>
        /// Only ConfirmedSheets starts at -1, and Draw treats any negative value as "not confirmed
        /// yet". RequestedSheets starts at 0, and SetAfter compares the two to choose between
        /// COMPLETED and PARTIAL_OUTPUT.
        /// </summary>
        public int RequestedSheets, ConfirmedSheets = -1;
        public string AfterError;
    }

    public static class InfoPage {
        /// <summary>
        /// The record needs a serial and a USB path. A VERIFIED or VERIFIED_AFTER_UNCERTAIN record
        /// is judged by its After snapshot, a READ_OK record by its Before snapshot, and any other
        /// state gives null and so false. The chosen snapshot must carry the same serial and a
        /// non-blank State. For example, State "READ_OK" with a matching Before whose State is "OK"
        /// passes, while State "FAILED" fails.
        /// </summary>
        public static bool CanCreate(SessionRecord r) {
            if (r == null || string.IsNullOrWhiteSpace(r.Serial) || r.Device == null || string.IsNullOrWhiteSpace(r.Device.UsbPath)) return false;
            bool verified = r.State == "VERIFIED" || r.State == "VERIFIED_AFTER_UNCERTAIN";
            Snapshot s = verified ? r.After : (r.State == "READ_OK" ? r.Before : null);
            return s != null && s.Serial == r.Serial && !string.IsNullOrWhiteSpace(s.State);
        }
        /// <summary>
        /// The CanCreate check lets the non-verified branch read r.Before directly, because only
        /// READ_OK gets past it. BeforeTest starts as a JSON round trip of the chosen snapshot, so
        /// the preview shows the current reading before any test runs.
        /// </summary>
        public static InfoPageData Create(SessionRecord r, bool en) {
            if (!CanCreate(r)) throw new InvalidOperationException("A complete reading of the selected printer is required.");
            bool verified = r.State == "VERIFIED" || r.State == "VERIFIED_AFTER_UNCERTAIN";
            Snapshot s = verified ? r.After : r.Before;
            return new InfoPageData {
                Model = r.Model, Serial = r.Serial, ReadAt = s.AtUtc, State = s.State,
                BeforeReset = verified ? CopyReading(r.Before, r.Serial) : null,
                AfterReset = verified ? CopyReading(r.After, r.Serial) : null,
                BeforeState = r.Before == null ? null : r.Before.State, Workflow = r.State,
                Verified = verified, English = en, BeforeTest = Json.Read<Snapshot>(Json.Write(s)),
                Counters = (s.Usages ?? new List<UsageRow>()).Select(delegate(UsageRow u, int i) {
                    // Counters are numbered from 1. The row at index 0 becomes "Counter 1: <Usage>
                    // (<Detail>)".
                    return (en ? "Counter " : "Brojač ") + (i + 1) + ": " + u.Usage + "  (" + u.Detail + ")";
                }).ToArray(),
                Ink = (s.Consumables ?? new List<ConsumableReading>()).Select(delegate(ConsumableReading i) {
                    // A null percent, or one outside 0–100, prints as unavailable. For example, 42
                    // gives "42%" and 105 gives "Unavailable".
                    string v = i.Percent.HasValue && i.Percent >= 0 && i.Percent <= 100 ? i.Percent + "%" : (en ? "Unavailable" : "Nije dostupno");
                    return i.Name + ": " + v;
                }).ToArray()
            };
        }
        /// <summary>
        /// Returns null for a missing snapshot, a different serial or a blank State. Draw then
        /// shows "Not read" for that panel instead of the mismatched reading.
        /// </summary>
        static Snapshot CopyReading(Snapshot s, string serial) {
            if (s == null || s.Serial != serial || string.IsNullOrWhiteSpace(s.State)) return null;
            return Json.Read<Snapshot>(Json.Write(s));
        }
        /// <summary>
        /// Resets AfterTest and AfterError, so an earlier post-test result is not shown next to a
        /// new pre-test reading. ReadAt and State now follow this reading, which also feeds Facts.
        /// </summary>
        public static void SetBefore(InfoPageData d, Snapshot s) {
            ValidateIdentity(d, s);
            d.BeforeTest = Json.Read<Snapshot>(Json.Write(s));
            d.AfterTest = null; d.AfterError = null;
            d.ReadAt = s.AtUtc; d.State = s.State; d.TestOutcome = "AWAITING_OUTPUT";
        }
        /// <summary>
        /// Needs a BeforeTest with a parseable timestamp, and the new timestamp must not be
        /// earlier; equal times are accepted. ReadAt and State are left at the pre-test values. The
        /// outcome is COMPLETED only when the confirmed count equals the requested count. For
        /// example, requesting 2 sheets and confirming 1 gives PARTIAL_OUTPUT.
        /// </summary>
        public static void SetAfter(InfoPageData d, Snapshot s) {
            ValidateIdentity(d, s);
            DateTimeOffset before, after;
            if (d.BeforeTest == null || !DateTimeOffset.TryParse(d.BeforeTest.AtUtc, out before) ||
                !DateTimeOffset.TryParse(s.AtUtc, out after) || after < before) throw new InvalidOperationException("Post-test timestamp is invalid.");
            d.AfterTest = Json.Read<Snapshot>(Json.Write(s)); d.AfterError = null;
            d.TestOutcome = d.ConfirmedSheets == d.RequestedSheets ? "COMPLETED" : "PARTIAL_OUTPUT";
        }
        /// <summary>
        /// The serial check uses ordinal string equality, so a serial that differs only in letter
        /// case or spacing is rejected.
        /// </summary>
        static void ValidateIdentity(InfoPageData d, Snapshot s) {
            if (d == null || s == null || s.Serial != d.Serial || string.IsNullOrWhiteSpace(s.State))
                throw new InvalidOperationException("Test reading identity is not confirmed.");
        }
        /// <summary>
        /// Maps TestOutcome to one status line. NOT_RUN and any code not listed fall through to the
        /// preview wording.
        /// </summary>
        public static string Outcome(InfoPageData d) {
            bool en = d.English;
            switch (d.TestOutcome) {
                case "COMPLETED": return en ? "Test finished • before/after readings saved" : "Test završen • očitavanja pre/posle sačuvana";
                case "PARTIAL_OUTPUT": return en ? "Partial paper output • review the printer" : "Nepotpun izlazak papira • proveri štampač";
                case "POST_READ_FAILED": return en ? "Post-test reading failed • result is incomplete" : "Očitavanje posle testa nije uspelo • rezultat je nepotpun";
                case "OUTPUT_NOT_CONFIRMED": return en ? "Paper output not confirmed • post-test read not performed" : "Izlazak papira nije potvrđen • nije očitano posle testa";
                case "SUBMISSION_UNCERTAIN": return en ? "Print submission uncertain • no automatic retry" : "Slanje štampe nije potvrđeno • nema automatskog ponavljanja";
                case "AWAITING_OUTPUT": return en ? "Post-test reading follows after the sheet exits" : "Očitavanje posle testa sledi nakon izlaska lista";
                default: return en ? "Preview • a fresh reading will precede the test" : "Pregled • pre testa sledi sveže očitavanje";
            }
        }
        public static string PageCountText(bool en) {
            return en ? "Printed pages (device total): unavailable — not read by this release." :
                "Odštampane stranice (ukupno na uređaju): nije dostupno — ovo izdanje ne očitava taj podatak.";
        }
        /// <summary>
        /// Returns five lines: model and serial, reading time, status, reset or read-only note, and
        /// page-count note. Draw uses only the first one.
        /// </summary>
        public static string[] Facts(InfoPageData d) {
            bool en = d.English; DateTimeOffset parsed; string read;
            // A parseable ReadAt is converted to local time as day.month.year. followed by the
            // time and UTC offset. Unparseable text is shown unchanged.
            read = DateTimeOffset.TryParse(d.ReadAt, out parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy. HH:mm:ss zzz") : d.ReadAt;
            return new string[] {
                "Model: Epson " + d.Model + "     " + (en ? "Serial: " : "Serijski broj: ") + d.Serial,
                (en ? "Reading time: " : "Vreme očitavanja: ") + read,
                (en ? "Reported status: " : "Očitani status: ") + d.State,
                d.Verified ? (en ? "Before reset: " : "Pre reseta: ") + d.BeforeState + (en ? "  |  Counters verified after power-on" : "  |  Brojači potvrđeni posle paljenja")
                           : (en ? "Read-only report — this reading did not reset the printer." : "Izveštaj očitavanja — ovo očitavanje nije resetovalo štampač."),
                PageCountText(en)
            };
        }
        /// <summary>
        /// Validation by PaperTests.Validate runs before any drawing. All coordinates are absolute,
        /// in the Graphics object's current units, and span roughly 45–755 horizontally and 40–1083
        /// vertically.
        /// </summary>
        public static void Draw(Graphics g, InfoPageData d, int page, int total) {
            PaperTests.Validate(page, 1, total, "INFO_PAGE");
            // The state is saved and then restored in finally, so the anti-aliasing change does
            // not carry over to the caller, even when drawing throws.
            var state = g.Save();
            try {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool en = d.English;
            using (var title = new Font("Arial", 23, FontStyle.Bold))
            using (var h = new Font("Arial", 12, FontStyle.Bold))
            using (var txt = new Font("Arial", 10))
            using (var small = new Font("Arial", 8))
            using (var blue = new SolidBrush(Color.FromArgb(22, 53, 85)))
            using (var gray = new SolidBrush(Color.FromArgb(80, 93, 108)))
            using (var line = new Pen(Color.FromArgb(150, 170, 190), 0.6f)) {
                g.DrawString("Nordvik / TEST + INFO", title, blue, 45, 40);
                g.DrawString(en ? "EPSON PRINTER • STATUS AND PRINT QUALITY" : "EPSON ŠTAMPAČ • STANJE I KVALITET ŠTAMPE", txt, gray, 47, 82);
                g.DrawLine(line, 45, 111, 755, 111);
                g.DrawString(Facts(d)[0], txt, Brushes.Black, new RectangleF(47, 127, 705, 28));
                g.DrawString(Outcome(d), txt, blue, new RectangleF(47, 157, 705, 35));
                // Verified records get four compact 344×174 panels in a 2×2 layout at x 47/411 and
                // y 194/376. Otherwise two taller 344×337 panels sit side by side at y 205.
                if (d.Verified) {
                    DrawCompactReading(g, d.BeforeReset, 47, 194, en ? "BEFORE RESET" : "PRE RESETA", en, false);
                    DrawCompactReading(g, d.AfterReset, 411, 194, en ? "AFTER POWER-ON" : "POSLE PONOVNOG PALJENJA", en, false);
                    DrawCompactReading(g, d.BeforeTest, 47, 376, en ? "BEFORE PRINT TEST" : "PRE TEST-ŠTAMPE", en, true);
                    DrawCompactReading(g, d.AfterTest, 411, 376, en ? "AFTER PRINT TEST" : "POSLE TEST-ŠTAMPE", en, true);
                } else {
                    DrawReading(g, d.BeforeTest, 47, 205, en ? "READ BEFORE TEST" : "OČITANO PRE TESTA", en);
                    DrawReading(g, d.AfterTest, 411, 205, en ? "READ AFTER TEST" : "OČITANO POSLE TESTA", en);
                }
                g.DrawString(en ? "Partial coverage possible; counters do not measure physical pad saturation." : "Prikaz može biti delimičan; brojači ne mere fizičku napunjenost jastučića.", small, gray, new RectangleF(47, 554, 705, 28));
                g.DrawString(PageCountText(en), small, gray, new RectangleF(47, 580, 705, 28));
                // A negative ConfirmedSheets means no operator confirmation yet. Otherwise the
                // text shows the confirmed count over the requested count, such as "2 / 2".
                string sheets = d.ConfirmedSheets < 0 ? (en ? "Paper output: not confirmed yet." : "Izlazak papira: još nije potvrđen.") :
                    ((en ? "Operator-confirmed sheets: " : "Korisnik potvrdio izlazak listova: ") + d.ConfirmedSheets + " / " + d.RequestedSheets);
                g.DrawString(sheets, small, gray, 47, 610);
                g.DrawString(en ? "Nordvik GRID AND LINE TEST" : "Nordvik TEST MREŽA I LINIJA", h, blue, 47, 650);
                Color[] colors = { Color.Black, Color.Cyan, Color.Magenta, Color.Yellow };
                string[] names = { "K / BLACK", "C / CYAN", "M / MAGENTA", "Y / YELLOW" };
                // i % 2 selects the column and i / 2 selects the row. For example, i = 3 (yellow)
                // gives x = 47 + 364 = 411 and y = 687 + 115 = 802.
                for (int i = 0; i < 4; i++) {
                    float x = 47 + (i % 2) * 364, y = 687 + (i / 2) * 115;
                    g.DrawString(names[i], small, Brushes.Black, x, y);
                    using (var p = new Pen(colors[i], 0.65f)) {
                        // Draws 5 rows by 22 columns of 13×8 cells, a block 286 wide and 40 high
                        // per colour.
                        for (int r = 0; r < 5; r++) for (int c = 0; c < 22; c++) g.DrawRectangle(p, x + c * 13, y + 23 + r * 8, 13, 8);
                        // Each 13-wide segment is lowered by (c % 5) * 2, so offsets repeat as 0,
                        // 2, 4, 6, 8 every five columns. A 2-high tick closes each step on its
                        // right.
                        for (int c = 0; c < 22; c++) { float cx = x + c * 13, yy = y + 78 + (c % 5) * 2; g.DrawLine(p, cx, yy, cx + 13, yy); g.DrawLine(p, cx + 13, yy, cx + 13, yy + 2); }
                    }
                }
                // The sample line includes accented capitals and digits so the operator can check
                // character rendering on paper.
                g.DrawString("Aa Bb Cc • Č Ć Š Ž Đ • 0123456789", txt, Brushes.Black, 47, 925);
                g.DrawString(en ? "Inspect missing lines and streaks. Nordvik driver-rendered pattern; not an original Epson nozzle check." : "Proverite prekide i pruge. Nordvik uzorak kroz drajver; nije originalni Epson test pojedinačnih dizni.", small, gray, new RectangleF(47, 954, 705, 38));
                g.DrawLine(line, 45, 1000, 755, 1000);
                g.DrawString("Nordvik Reset Lite 1.2.3 RC1 • Nordvik softver", h, blue, 47, 1013);
                g.DrawString(en ? "Epson waste ink counter reset • printer status and print tests" : "Reset brojača otpadnog mastila za Epson • stanje uređaja i testovi štampe", small, gray, 47, 1038);
                g.DrawString("nordvik.example/epson-reset/  •  +381 00 000 00 00", txt, blue, 47, 1060);
                g.DrawString("contact@nordvik.example", txt, blue, 47, 1083);
                g.DrawString((en ? "Sheet " : "List ") + page + " / " + total, small, gray, 685, 1083);
            }
            } finally { g.Restore(state); }
        }
        /// <summary>
        /// Draws one small panel. A null snapshot gets a placeholder, whose note depends on whether
        /// the panel is a test panel, and the method returns early. Only the first two counters are
        /// drawn, as rings.
        /// </summary>
        static void DrawCompactReading(Graphics g, Snapshot s, float x, float y, string label, bool en, bool test) {
            using (var back = new SolidBrush(Color.FromArgb(241, 246, 251)))
            using (var title = new Font("Arial", 10, FontStyle.Bold))
            using (var small = new Font("Arial", 8))
            using (var big = new Font("Arial", 14, FontStyle.Bold))
            using (var blue = new SolidBrush(Color.FromArgb(22, 53, 85))) {
                g.FillRectangle(back, x, y, 344, 174);
                g.DrawString(label, title, blue, x + 12, y + 9);
                if (s == null) {
                    g.DrawString(en ? "— Not read" : "— Nije očitano", title, Brushes.Gray, x + 12, y + 45);
                    g.DrawString(test ? (en ? "Available in the final report after the sheet exits." : "Dostupno u završnom izveštaju nakon izlaska lista.") : (en ? "No saved reading for this service record." : "Nema sačuvanog očitavanja za ovaj nalog."), small, Brushes.Gray, new RectangleF(x + 12, y + 74, 320, 55));
                    return;
                }
                // Local time, without the offset, when AtUtc parses. Otherwise the raw text is
                // shown.
                DateTimeOffset parsed; string read = DateTimeOffset.TryParse(s.AtUtc, out parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy. HH:mm:ss") : s.AtUtc;
                g.DrawString(read, small, Brushes.DimGray, x + 12, y + 29);
                g.DrawString((en ? "Status: " : "Stanje: ") + s.State, small, blue, new RectangleF(x + 12, y + 44, 320, 24));
                var usages = s.Usages ?? new List<UsageRow>();
                if (usages.Count == 0) g.DrawString(en ? "Counter percentages unavailable." : "Procenti brojača nisu dostupni.", small, Brushes.Gray, x + 12, y + 90);
                for (int i = 0; i < Math.Min(2, usages.Count); i++) {
                    var u = usages[i];
                    // A value counts as known only if the Usage text contains "%" and Percent is
                    // finite and non-negative. Anything else is drawn in grey with a dash.
                    bool known = u != null && u.Usage != null && u.Usage.Contains("%") && !double.IsNaN(u.Percent) && !double.IsInfinity(u.Percent) && u.Percent >= 0;
                    // At 100 or more the ring is firebrick, at 80 or more dark orange, and below
                    // that teal. For example, 85 gives orange.
                    var color = !known ? Color.Gray : (u.Percent >= 100 ? Color.Firebrick : (u.Percent >= 80 ? Color.DarkOrange : Color.Teal));
                    float cx = x + 54 + i * 165, cy = y + 72;
                    using (var track = new Pen(Color.FromArgb(220, 230, 240), 5)) g.DrawEllipse(track, cx, cy, 50, 50);
                    // The arc starts at the top (-90°) and sweeps 3.6° per percent, capped at
                    // 100%, which is a full circle. For example, 50 gives 180°. The arc is skipped
                    // at 0, leaving only the track.
                    if (known && u.Percent > 0) using (var p = new Pen(color, 5)) g.DrawArc(p, cx, cy, 50, 50, -90, (float)Math.Min(100, u.Percent) * 3.6f);
                    using (var b = new SolidBrush(color))
                    using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                        g.DrawString(known ? u.Usage : "—", big, b, new RectangleF(cx - 12, cy, 74, 50), center);
                    }
                    g.DrawString((en ? "Counter " : "Brojač ") + (i + 1), small, blue, cx - 2, cy + 57);
                    // Null-safe: a null row or null Detail draws an empty string.
                    g.DrawString(u != null ? u.Detail ?? "" : "", small, Brushes.DimGray, new RectangleF(x + 12 + i * 165, y + 145, 157, 27));
                }
            }
        }
        /// <summary>
        /// Same counter logic as DrawCompactReading, but with larger 82-unit rings. It also adds a
        /// note when there are more than two counters and a joined ink line.
        /// </summary>
        static void DrawReading(Graphics g, Snapshot s, float x, float y, string label, bool en) {
            using (var back = new SolidBrush(Color.FromArgb(241, 246, 251)))
            using (var title = new Font("Arial", 11, FontStyle.Bold))
            using (var small = new Font("Arial", 8))
            using (var big = new Font("Arial", 16, FontStyle.Bold))
            using (var blue = new SolidBrush(Color.FromArgb(22, 53, 85))) {
                g.FillRectangle(back, x, y, 344, 337);
                g.DrawString(label, title, blue, x + 12, y + 12);
                if (s == null) {
                    g.DrawString(en ? "— Not read" : "— Nije očitano", title, Brushes.Gray, x + 12, y + 55);
                    g.DrawString(en ? "Available on screen and in the final report after the test finishes." : "Dostupno na ekranu i završnom izveštaju nakon testa.", small, Brushes.Gray, new RectangleF(x + 12, y + 89, 315, 55));
                    return;
                }
                DateTimeOffset parsed; string read = DateTimeOffset.TryParse(s.AtUtc, out parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy. HH:mm:ss") : s.AtUtc;
                g.DrawString(read, small, Brushes.DimGray, x + 12, y + 39);
                g.DrawString((en ? "Status: " : "Stanje: ") + s.State, small, blue, new RectangleF(x + 12, y + 60, 315, 44));
                var usages = s.Usages ?? new List<UsageRow>();
                if (usages.Count == 0) g.DrawString(en ? "Counter percentages unavailable." : "Procenti brojača nisu dostupni.", small, Brushes.Gray, x + 12, y + 125);
                for (int i = 0; i < Math.Min(2, usages.Count); i++) {
                    var u = usages[i];
                    bool known = u != null && u.Usage != null && u.Usage.Contains("%") && !double.IsNaN(u.Percent) && !double.IsInfinity(u.Percent) && u.Percent >= 0;
                    var color = !known ? Color.Gray : (u.Percent >= 100 ? Color.Firebrick : (u.Percent >= 80 ? Color.DarkOrange : Color.Teal));
                    float cx = x + 28 + i * 165, cy = y + 114;
                    using (var track = new Pen(Color.FromArgb(220, 230, 240), 7)) g.DrawEllipse(track, cx, cy, 82, 82);
                    if (known && u.Percent > 0) using (var p = new Pen(color, 7)) g.DrawArc(p, cx, cy, 82, 82, -90, (float)Math.Min(100, u.Percent) * 3.6f);
                    using (var b = new SolidBrush(color))
                    using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                        g.DrawString(known ? u.Usage : "—", big, b, new RectangleF(cx - 4, cy, 90, 82), center);
                    }
                    g.DrawString((en ? "Counter " : "Brojač ") + (i + 1), small, blue, cx + 12, cy + 96);
                    g.DrawString(u != null ? u.Detail ?? "" : "", small, Brushes.DimGray, new RectangleF(x + 12 + i * 165, cy + 118, 157, 45));
                }
                if (usages.Count > 2) g.DrawString(en ? "More counters in the saved JSON report." : "Ostali brojači su u sačuvanom JSON izveštaju.", small, Brushes.DimGray, x + 12, y + 280);
                var ink = s.Consumables ?? new List<ConsumableReading>();
                string inkText = string.Join(" · ", ink.Select(delegate(ConsumableReading i) {
                    // Ink levels outside 0–100, or null, show a dash. An empty consumables list
                    // makes inkText empty, which is then shown as "unavailable".
                    string value = i.Percent.HasValue && i.Percent >= 0 && i.Percent <= 100 ? i.Percent + "%" : "—";
                    return i.Name + ": " + value;
                }));
                g.DrawString((en ? "Ink: " : "Mastilo: ") + (inkText.Length == 0 ? (en ? "unavailable" : "nije dostupno") : inkText), small, Brushes.DimGray, new RectangleF(x + 12, y + 299, 315, 34));
            }
        }
    }
}
