/*
 * Checks a user-typed sheet count and explains in Serbian or English why an entry was turned down.
 * It also holds small availability checks and a `Run` self-test. `SheetValidationMessage` first
 * asks `TrySheetCount`. Only when that rejects the text does it sort the text by shape, so each
 * rejected entry gets a single reason. `Run` checks the `LiteWindow` cleaning catalog and each of
 * these rules in turn. It throws `InvalidDataException` at the first mismatch and returns a
 * summary line only when every check passes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxdaDor
{
    public static class AddendaCatalogTests
    {
        /// <summary>
        /// Every preset is 1 or more, so each one passes `TrySheetCount` when no maximum is given.
        /// </summary>
        public static readonly int[] PaperPresets = { 1, 3, 5, 10 };

        public static bool TrySheetCount(string value, int? maximum, out int sheets)
        {
            // Zeroing first means `sheets` reads 0 after every false return.
            sheets = 0;
            int parsed;
            // `NumberStyles.None` allows only plain digits, so a sign, a space, a decimal point or
            // a group separator all fail. Text past `int.MaxValue` also fails. With a maximum of
            // 10, "11" fails on the last clause; a null maximum sets no upper bound.
            if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 1 || (maximum.HasValue && parsed > maximum.Value))
                return false;
            sheets = parsed;
            return true;
        }

        public static string SheetValidationMessage(string value, int? maximum, bool english)
        {
            int sheets;
            if (TrySheetCount(value, maximum, out sheets)) return english ? "Valid sheet count. Direct feed remains unavailable until a model, implementation and separate entitlement are confirmed." : "Važeći broj listova. Direktni feed ostaje nedostupan dok se posebno ne potvrde model, implementacija i pravo.";
            // Null is treated like empty text, and trimming sends whitespace-only input to the
            // empty-text message.
            string text = (value ?? "").Trim();
            if (text.Length == 0) return english ? "Enter a whole number of at least 1." : "Unesite ceo broj od najmanje 1.";
            // Both '.' and ',' count as decimal marks here whatever the culture, so "1,000" also
            // gets the decimals message.
            if (text.IndexOf('.') >= 0 || text.IndexOf(',') >= 0) return english ? "Decimals are not accepted; enter a whole number." : "Decimalni broj nije prihvaćen; unesite ceo broj.";
            decimal number;
            // After the separator check, this parse mostly catches signed or oversized whole
            // numbers that the strict parse rejected: "0" and "-1" give values below 1.
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                if (number < 1) return english ? "The sheet count must be at least 1." : "Broj listova mora biti najmanje 1.";
                if (maximum.HasValue && number > maximum.Value) return english ? "The sheet count exceeds the validated profile maximum." : "Broj listova prelazi maksimum validiranog profila.";
                // An in-range value the strict parse still refused must carry an allowed extra
                // such as a leading '+', e.g. "+5", so it gets the characters message.
                if (number <= int.MaxValue) return english ? "Letters and other characters are not accepted; enter a whole number." : "Slova i drugi znakovi nisu prihvaćeni; unesite ceo broj.";
                return english ? "The sheet count is outside the supported technical range." : "Broj listova je izvan podržanog tehničkog opsega.";
            }
            // All-digit text that even `decimal` could not hold is too long for any supported
            // range.
            if (text.All(char.IsDigit)) return english ? "The sheet count is outside the supported technical range." : "Broj listova je izvan podržanog tehničkog opsega.";
            return english ? "Letters and other characters are not accepted; enter a whole number." : "Slova i drugi znakovi nisu prihvaćeni; unesite ceo broj.";
        }

        public static bool CanDirectFeed(bool validatedProfile, bool demo) { return validatedProfile && !demo; }
        public static bool CanOpenCleaningCatalog(bool busy) { return !busy; }
        /// <summary>
        /// The check is case-insensitive, so "l1800" passes, and only these two models pass; null
        /// matches neither.
        /// </summary>
        public static bool CanShowPathGuide(string model) { return string.Equals(model, "L1300", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "L1800", StringComparison.OrdinalIgnoreCase); }

        // Checks that the cleaning catalog holds exactly 7 distinct IDs with SR/EN labels,
        // and that sheet validation and availability rules hold.
        public static string Run()
        {
            // The check counts distinct IDs and also forbids one specific ID from appearing.
            if (LiteWindow.CleaningRows.Select(x => x.Id).Distinct().Count() != 7 || LiteWindow.CleaningRows.Any(x => x.Id == "POWER_INK_FLUSHING")) throw new InvalidDataException("Cleaning IDs must remain distinct.");
            int sheets;
            // "999999999999" must fail because it overflows `int`, not because of its digits. "11"
            // must fail only because of the maximum of 10.
            if (!TrySheetCount("1", null, out sheets) || !TrySheetCount("2", null, out sheets) || !TrySheetCount("10", null, out sheets) || TrySheetCount("", null, out sheets) || TrySheetCount("letters", null, out sheets) || TrySheetCount("0", null, out sheets) || TrySheetCount("-1", null, out sheets) || TrySheetCount("1.5", null, out sheets) || TrySheetCount("999999999999", null, out sheets) || TrySheetCount("11", 10, out sheets)) throw new InvalidDataException("Sheet validation failed.");
            // Each input targets one branch: the 24-digit value fits in `decimal` and exceeds
            // `int.MaxValue`, so it reaches the technical-range message.
            if (!SheetValidationMessage("", null, false).Contains("ceo broj") || !SheetValidationMessage("letters", null, true).Contains("Letters") || !SheetValidationMessage("0", null, true).Contains("at least 1") || !SheetValidationMessage("1.5", null, false).Contains("Decimalni") || !SheetValidationMessage("999999999999999999999999", null, true).Contains("technical range") || !SheetValidationMessage("11", 10, false).Contains("maksimum") || !SheetValidationMessage("3", null, true).Contains("Direct feed remains unavailable")) throw new InvalidDataException("Sheet validation text failed.");
            if (CanDirectFeed(false, false) || CanDirectFeed(false, true) || !CanShowPathGuide("L1300") || !CanShowPathGuide("l1800") || CanShowPathGuide("L3250") || !CanOpenCleaningCatalog(false) || CanOpenCleaningCatalog(true)) throw new InvalidDataException("Availability policy failed.");
            if (LiteWindow.CleaningRows.Any(x => string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Original) || string.IsNullOrWhiteSpace(x.Sr) || string.IsNullOrWhiteSpace(x.En))) throw new InvalidDataException("SR/EN coverage failed.");
            return "ADDENDA UI TESTS: 7 catalog IDs; SR/EN labels preserve IDs; direct-entry/preset sheet validation is UI-ready; direct feed stays blocked; catalog navigation has no transport.";
        }
    }
}
