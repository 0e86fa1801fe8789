/*
 * Decides which folder the program runs from and makes sure that folder holds readable catalogs
 * and valid shop settings. If the executable's folder has `app/translations.json`, it is used
 * as-is. Otherwise embedded assets are unpacked into a per-user folder. Any check failure saves a
 * copy of `shop.json` and a reason log, then switches to a new timestamped `safe-runtime` copy. In
 * that case `Prepare` returns a non-null warning. `PrepareEngine` separately extracts an embedded
 * archive and verifies its SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;

namespace IxdaDor
{
    internal static class PortableBootstrap
    {
        internal static string DefaultBase { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelriRia", "RMResetClean"); } }
        private const string PortableFolder = "portable-runtime-lite-1.2.3-rc1";
        /// <summary>
        /// The hash is compared as an exact string at every check.
        /// </summary>
        private const string EwrHash = "f4112e2b20c595b7d489b22d4872a762427dd09dcba748bf1a8321d40db934aa";
        private static readonly string[] Assets = { "app/translations.json", "app/technical-en.json", "settings/links.json", "docs/LICENSE-EWR-APACHE-2.0.txt", "THIRD-PARTY-NOTICES.txt", "docs/LICENSE-libusb-LGPL-2.1.txt", "docs/LICENSE-libusb-cmake.txt", "docs/LICENSE-nlohmann-MIT.txt", "docs/nlohmann-header-notice.txt", "docs/OPEN-SOURCE-EWR.zip", "docs/PURCHASE-AND-SUPPORT.txt", "docs/CAPABILITIES.txt" };

        // EWR 1.4.1 is embedded in this EXE; it is copied to the cache and its
        // SHA-256 hash is checked before and after the copy.
        internal static void PrepareEngine(string archive)
        {
            // An archive already in the cache is accepted only if its hash matches; a mismatch
            // throws rather than re-extracting.
            if (File.Exists(archive)) { if (Files.Hash(archive) != EwrHash) throw new InvalidDataException("EWR cache SHA-256 mismatch / EWR arhiva u kešu je izmenjena."); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            // A unique temporary name in the target folder lets `CreateNew` avoid clashes between
            // processes. It also keeps the later move on one volume.
            string temporary = archive + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("GARMEREL.Portable.EWR.zip")) { if (source == null) throw new InvalidDataException("Embedded EWR 1.4.1 is missing / Ugrađeni EWR 1.4.1 nedostaje."); using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output); }
                if (Files.Hash(temporary) != EwrHash) throw new InvalidDataException("Embedded EWR SHA-256 mismatch / Ugrađeni EWR nije ispravan.");
                // If another process created the archive first, this copy is discarded and the
                // final check verifies whichever file is in place.
                if (!File.Exists(archive)) File.Move(temporary, archive); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            if (Files.Hash(archive) != EwrHash) throw new InvalidDataException("EWR cache SHA-256 mismatch / EWR arhiva u kešu je izmenjena.");
        }

        private static void CopyEmbedded(string root, string relative)
        {
            // Existing files are never overwritten. A relative path such as
            // "docs/CAPABILITIES.txt" maps to the resource
            // "GARMEREL.Portable.docs.CAPABILITIES.txt".
            string destination = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); if (File.Exists(destination)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)); string resource = "GARMEREL.Portable." + relative.Replace('/', '.');
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) { if (source == null) throw new InvalidDataException("Missing embedded program resource: " + resource);
                string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output); if (!File.Exists(destination)) File.Move(temporary, destination); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }

        private static void PrepareAssets(string root) { foreach (string item in Assets) CopyEmbedded(root, item); CopyEmbedded(root, "settings/shop.json"); }

        // Checks that the language catalogs of a runtime copy can be read.
        private static void CheckAssets(string root)
        {
            Dictionary<string, Dictionary<string, string>> dictionaries = Json.Read<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Path.Combine(root, "app", "translations.json"), Encoding.UTF8));
            // A null or empty language catalog is rejected.
            if (dictionaries == null || dictionaries.Count == 0) throw new InvalidDataException("Invalid language catalog / Neispravan jezički katalog.");
            Dictionary<string, string> technicalEnglish = Json.Read<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "app", "technical-en.json"), Encoding.UTF8));
        }

        private static void CheckShop(string path)
        {
            // The untyped parse first ensures the top level is a JSON object before the typed
            // read.
            string text = File.ReadAllText(path, Encoding.UTF8); if (Json.Object(Json.Serializer().DeserializeObject(text)) == null) throw new InvalidDataException("shop.json is not a JSON object / shop.json nije JSON objekat.");
            ShopSettings settings = Json.Read<ShopSettings>(text);
            // Prices are in minor units and must lie in 0 to 100000000 inclusive, so 100000001
            // throws.
            if (settings != null) foreach (int price in new int[] { settings.MonthlyPriceMinor, settings.YearlyPriceMinor, settings.PerpetualPriceMinor }) if (price < 0 || price > 100000000) throw new InvalidDataException("Invalid license price / Neispravna cena licence.");
            // The currency must be exactly three uppercase ASCII letters such as "EUR"; a null
            // currency is tested as empty text and fails.
            if (settings == null || settings.ResetPriceMinor < 0 || settings.ResetPriceMinor > 100000000 || !Regex.IsMatch(settings.Currency ?? "", "^[A-Z]{3}$")) throw new InvalidDataException("Invalid shop settings / Neispravna podešavanja prodaje.");
        }

        internal static string Prepare(string executableDirectory, string privateBase, out string warning)
        {
            warning = null;
            string rootCatalog = Path.Combine(executableDirectory, "app", "translations.json");
            string root = File.Exists(rootCatalog) ? executableDirectory : Path.Combine(privateBase, PortableFolder);
            // The executable's own folder is never written to; only the private copy is filled.
            if (root != executableDirectory) PrepareAssets(root);
            // A missing `shop.json` is thrown on purpose, so it takes the same recovery path as a
            // malformed one.
            try { CheckAssets(root); string shop = Path.Combine(root, "settings", "shop.json"); if (!File.Exists(shop)) throw new FileNotFoundException("shop.json missing / shop.json nedostaje", shop); CheckShop(shop); return root; }
            catch (Exception invalid)
            {
                string shop = Path.Combine(root, "settings", "shop.json");
                string startupLog = Path.Combine(privateBase, "startup"); Directory.CreateDirectory(startupLog);
                // The UTC millisecond stamp plus six random hex characters keeps backup, log and
                // safe-folder names from colliding.
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                string backup = "(file absent)"; if (File.Exists(shop)) { backup = Path.Combine(startupLog, "shop-original-" + stamp + ".json"); File.Copy(shop, backup, false); }
                string recovery = Path.Combine(startupLog, "shop-recovery-" + stamp + ".txt"); File.WriteAllText(recovery, "Original: " + shop + Environment.NewLine + "Saved copy: " + backup + Environment.NewLine + "Reason: " + invalid + Environment.NewLine, Encoding.UTF8);
                // The safe folder is new, so every embedded asset, including the built-in
                // `shop.json`, is freshly copied. A failure here has no catch and leaves
                // `Prepare`.
                string safe = Path.Combine(privateBase, "safe-runtime", stamp);
                PrepareAssets(safe); CheckAssets(safe); CheckShop(Path.Combine(safe, "settings", "shop.json"));
                warning = "Podešavanja prodaje nisu učitana; prodaja je isključena. Original je sačuvan. Zapis: " + recovery + Environment.NewLine + "Shop settings could not be loaded; sales are disabled. Original preserved.";
                return safe;
            }
        }
    }
}
