/*
 * Installs, upgrades or removes a per-user copy of a bundled program, depending on the command
 * line. Main parses the arguments and sets the shared static state (root, qa, en, migrate), takes
 * a session-wide mutex and then calls Install or Remove. Install verifies and unpacks the embedded
 * ZIP into a versioned folder, then places shortcuts and an uninstall registry entry. Every file
 * and shortcut it owns is written to a JSON receipt under root, together with its SHA-256. Remove
 * reads that receipt and deletes only entries whose current state still matches what was recorded.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

/// <summary>
/// Everything is static, so root, qa, en and migrate must be set by Main before any path property,
/// registry path or install step is used.
/// </summary>
partial class Setup {
    const string Product = "RM Reset Lite", Version = "1.2.5-RC1";
    static readonly JavaScriptSerializer J = new JavaScriptSerializer();
    /// <summary>
    /// qa redirects Desktop, Programs and Reg under root so test runs never touch the real shell
    /// folders. migrate turns on retargeting of shortcuts left by earlier installs.
    /// </summary>
    static string root; static bool qa, en, migrate;
    [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)] static extern SafeFileHandle CreateFile(string p, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32", SetLastError=true)] static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int info, out TagInfo data, uint length);
    struct TagInfo { public uint Attributes, Tag; }
    public class LinkRecord { public string Path, Target, Args, OriginalBase64; }
    /// <summary>
    /// Receipt keys are paths relative to root with '/' separators, such as
    /// "1.2.5-RC1/RM-Reset-Lite.exe", and are matched case-insensitively; values are lowercase hex
    /// SHA-256 digests.
    /// </summary>
    public class Receipt { public string ProductId = "RMResetLiteSDK"; public Dictionary<string,string> Files = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); public List<LinkRecord> Links = new List<LinkRecord>(); }
    static string AppDir { get { return Path.Combine(root, Version); } }
    static string Exe { get { return Path.Combine(AppDir, "RM-Reset-Lite.exe"); } }
    static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelriRia", "RMResetLiteSDK"); } }
    static string Desktop { get { return qa ? Path.Combine(root, "OneDrive", "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
    static string Programs { get { return qa ? Path.Combine(root, "qa-menu") : Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
    /// <summary>
    /// In qa mode the key name holds the first 16 hex characters of the SHA-256 of root, so each
    /// test root gets its own registration.
    /// </summary>
    static string Reg { get { return qa ? "Software\\BelriRia\\InstallerQA\\SDK-" + HashText(root).Substring(0,16) : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RMResetLiteSDK"; } }
    /// <summary>
    /// Returns the English text only when the language dialog set en, or when the uninstaller's copy
    /// was started with --remove --en; every other run gets the first argument.
    /// </summary>
    static string T(string sr, string english) { return en ? english : sr; }
    /// <summary>
    /// Reads the stream from its current position to the end, so callers that hash and then reuse a
    /// stream must rewind it.
    /// </summary>
    static string Hash(Stream s) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    static string HashFile(string p) { using (FileStream stream = File.OpenRead(p)) return Hash(stream); }
    static string HashText(string s) { using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s))) return Hash(stream); }
    static bool CloudTag(uint tag) { return (tag & 0xFFFF0FFF) == 0x9000001A; }
    /// <summary>
    /// Ordinary entries return true. A reparse point is opened and its tag is read; the result is
    /// true only when CloudTag accepts that tag. If the open or the query fails, a Win32Exception
    /// is thrown instead of returning false.
    /// </summary>
    static bool SafeReparse(string p) {
        if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0) return true;
        using (SafeFileHandle h = CreateFile(p, 0, 7, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
            TagInfo t;
            if (h.IsInvalid || !GetFileInformationByHandleEx(h, 9, out t, 8)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return CloudTag(t.Tag);
        }
    }
    /// <summary>
    /// Walks from the full path up through every parent to the drive root and throws on the first
    /// existing folder that SafeReparse rejects; folders that do not exist yet are skipped.
    /// </summary>
    static void NoLinks(string p) {
        for (DirectoryInfo d = new DirectoryInfo(Path.GetFullPath(p)); d != null; d = d.Parent)
            if (d.Exists && !SafeReparse(d.FullName)) throw new IOException("Redirected path: " + d.FullName);
    }
    /// <summary>
    /// Maps a package-relative name to a full path under dir, or throws. For example, "bin/app.dll"
    /// gives dir\bin\app.dll, while "a/../b", "x\\y", "c:z", "NUL.txt" or "name." are rejected
    /// before any path is built.
    /// </summary>
    static string Safe(string dir, string name) {
        if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.Split('/').Any(x => x == "." || x == ".." || x == "" || x.EndsWith(".") || x.EndsWith(" ") || Regex.IsMatch(x.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase))) throw new InvalidDataException("Invalid package path");
        string f = Path.GetFullPath(Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar)));
        // Checks containment against dir plus a trailing separator, so a sibling folder whose name
        // merely begins with dir's name does not pass.
        if (!f.StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Outside package");
        NoLinks(Path.GetDirectoryName(f)); if (File.Exists(f) && !SafeReparse(f)) throw new IOException("File is a reparse point"); return f;
    }
    /// <summary>
    /// A missing receipt yields an empty one, which lets a first install proceed. Any receipt that
    /// exists must belong to this product, and every entry must pass Safe and carry a 64-character
    /// lowercase hex hash.
    /// </summary>
    static Receipt ReadReceipt() {
        string f = Path.Combine(root, "install-receipt.json"); if (!File.Exists(f)) return new Receipt();
        Receipt r = J.Deserialize<Receipt>(File.ReadAllText(f)); if (r == null || r.ProductId != "RMResetLiteSDK" || r.Files == null || r.Links == null) throw new InvalidDataException("Unknown installation receipt");
        foreach (var x in r.Files) { Safe(root, x.Key); if (!Regex.IsMatch(x.Value, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid receipt hash"); }
        return r;
    }
    /// <summary>
    /// The new JSON goes to a uniquely named temp file beside the receipt first and is then swapped
    /// in with File.Replace, or moved if there is no receipt yet.
    /// </summary>
    static void SaveReceipt(Receipt r) { string f = Path.Combine(root, "install-receipt.json"), t = f + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(t, J.Serialize(r)); if (File.Exists(f)) File.Replace(t, f, null); else File.Move(t, f); }
    static Dictionary<string,string> Extract(string dest) {
        NoLinks(dest); Directory.CreateDirectory(dest); Dictionary<string,string> expected;
        using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")) {
            // The whole embedded resource is hashed before any entry is read. A missing resource
            // or any digest other than PayloadHash stops the install.
            if (rs == null || Hash(rs) != PayloadHash) throw new InvalidDataException("Payload hash mismatch");
            // Hashing consumed the stream, so it is rewound before the archive reads it.
            rs.Position = 0;
            using (ZipArchive arc = new ZipArchive(rs, ZipArchiveMode.Read)) {
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
                // Names ending in "/" are folder entries; folders are created as the files inside
                // them are written.
                foreach (ZipArchiveEntry e in arc.Entries) if (!e.FullName.EndsWith("/")) {
                    string p = Safe(dest, e.FullName); total += e.Length;
                    // Rejects repeated names, any entry whose declared size is over 100,000,000
                    // bytes, a running total over 250,000,000 bytes, and entries whose high
                    // attribute bits equal 0xA000.
                    if (!names.Add(e.FullName) || e.Length > 100000000 || total > 250000000 || ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Invalid ZIP");
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // CreateNew throws if the file already exists, so a collision inside the fresh
                    // stage folder fails instead of overwriting.
                    using (Stream s = e.Open(), o = new FileStream(p, FileMode.CreateNew)) s.CopyTo(o);
                }
            }
        }
        expected = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Each line must be 64 hash characters, two spaces, then a relative path of at least one
        // character, so the shortest valid line is 67 characters. Hashes are compared to lowercase
        // output, so uppercase entries fail, and a path listed twice throws on Add.
        foreach (string line in File.ReadAllLines(Path.Combine(dest, "MANIFEST-SHA256.txt"))) {
            if (line.Length < 67 || line.Substring(64, 2) != "  ") throw new InvalidDataException("Manifest"); string rel = line.Substring(66), h = line.Substring(0, 64);
            if (HashFile(Safe(dest, rel)) != h) throw new InvalidDataException("File hash mismatch: " + rel); expected.Add(rel, h);
        }
        // The manifest cannot list its own hash, so it is hashed after the check and added to the
        // inventory.
        expected.Add("MANIFEST-SHA256.txt", HashFile(Path.Combine(dest, "MANIFEST-SHA256.txt")));
        // The count comparison makes any extracted file that is not listed in the manifest fail
        // the whole extraction.
        if (Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length != expected.Count || !expected.ContainsKey("RM-Reset-Lite.exe")) throw new InvalidDataException("Payload inventory mismatch");
        return expected;
    }
    /// <summary>
    /// Returns true only when the shortcut exists, passes SafeReparse, and its target
    /// (case-insensitive) and arguments (exact) equal the recorded values; any COM or IO error
    /// counts as no match.
    /// </summary>
    static bool LinkMatches(string file, string target, string args) {
        try {
            if (!File.Exists(file) || !SafeReparse(file)) return false;
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic ln = sh.CreateShortcut(file);
            return string.Equals((string)ln.TargetPath, target, StringComparison.OrdinalIgnoreCase) && string.Equals((string)ln.Arguments, args, StringComparison.Ordinal);
        } catch { return false; }
    }
    /// <summary>
    /// Accepts only .lnk files directly inside Desktop or Programs whose file name starts with the
    /// product name, case-sensitively; every shortcut write and delete is gated on this.
    /// </summary>
    static bool LinkLocation(string p) {
        return new[] { Desktop, Programs }.Any(d => string.Equals(Path.GetDirectoryName(p), d, StringComparison.OrdinalIgnoreCase)) && Path.GetFileName(p).StartsWith(Product, StringComparison.Ordinal) && p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Reuses a shortcut recorded earlier in this directory if it still points into root as
    /// recorded, rewriting it in place and keeping its backup. Otherwise it takes the first free
    /// name and never overwrites a file it does not own.
    /// </summary>
    static void AddLink(Receipt receipt, string directory, string name, string target) {
        NoLinks(directory); Directory.CreateDirectory(directory);
        string chosen = null;
        LinkRecord existing = receipt.Links.FirstOrDefault(l =>
            LinkLocation(l.Path) && string.Equals(Path.GetDirectoryName(l.Path), directory, StringComparison.OrdinalIgnoreCase) &&
            l.Target.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) && LinkMatches(l.Path, l.Target, l.Args));
        if (existing != null) chosen = existing.Path;
        if (chosen == null)
            for (int i = 0; i < 100; i++) {
                // Candidates run "Name.lnk", "Name SDK.lnk", "Name SDK (2).lnk" and so on up to
                // "(99)"; a folder with that name also counts as taken.
                string c = Path.Combine(directory, name + (i == 0 ? "" : i == 1 ? " SDK" : " SDK (" + i + ")") + ".lnk");
                if (!File.Exists(c) && !Directory.Exists(c)) { chosen = c; break; }
            }
        if (chosen == null) throw new IOException("No free shortcut name");
        // The shortcut is built under a random name first, so the chosen name is only ever written
        // with a finished shortcut.
        string temp = Path.Combine(directory, "RM-shortcut-" + Guid.NewGuid().ToString("N") + ".lnk");
        try {
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic ln = sh.CreateShortcut(temp);
            ln.TargetPath = target; ln.Arguments = ""; ln.WorkingDirectory = AppDir; ln.IconLocation = target + ",0"; ln.Description = Product + " " + Version; ln.Save();
            // Replace is used only when the chosen file is the owned one; Move fails if a file
            // appeared at a new name in the meantime.
            if (existing != null) File.Replace(temp, chosen, null); else File.Move(temp, chosen);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
        // Drops any older record for this path before adding the new one, so each path has one
        // record. The backup of the user's original shortcut carries over unchanged.
        receipt.Links.RemoveAll(l => l.Path == chosen);
        receipt.Links.Add(new LinkRecord { Path = chosen, Target = target, Args = "", OriginalBase64 = existing == null ? null : existing.OriginalBase64 });
        SaveReceipt(receipt);
    }
    /// <summary>
    /// Retargets recorded shortcuts that still match their record but point at another version's
    /// executable under root. The receipt is saved after each change so a later failure leaves
    /// earlier ones recorded.
    /// </summary>
    static void UpdateRecordedLinks(Receipt receipt) {
        foreach (LinkRecord l in receipt.Links)
            if (LinkLocation(l.Path) && l.Target.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) && LinkMatches(l.Path, l.Target, l.Args) && !string.Equals(l.Target, Exe, StringComparison.OrdinalIgnoreCase)) {
                NoLinks(Path.GetDirectoryName(l.Path));
                string temp = l.Path + "." + Guid.NewGuid().ToString("N") + ".lnk";
                try {
                    dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")), ln = sh.CreateShortcut(temp);
                    ln.TargetPath = Exe; ln.Arguments = ""; ln.WorkingDirectory = AppDir; ln.IconLocation = Exe + ",0"; ln.Description = Product + " " + Version; ln.Save();
                    File.Replace(temp, l.Path, null); l.Target = Exe; l.Args = ""; SaveReceipt(receipt);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
    }
    /// <summary>
    /// Takes over unrecorded shortcuts that launch an earlier copy of the program. Only shortcuts
    /// without arguments qualify, and the target's version info must name the product in both
    /// fields.
    /// </summary>
    static void UpgradeLegacyLinks(Receipt receipt) {
        foreach (string d in new[] { Desktop, Programs }) {
            NoLinks(d); if (!Directory.Exists(d)) continue;
            foreach (string path in Directory.GetFiles(d, "RM Reset Lite*.lnk")) {
                if (!LinkLocation(path) || !SafeReparse(path) || receipt.Links.Any(l => string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")), ln = sh.CreateShortcut(path);
                string target = (string)ln.TargetPath, args = (string)ln.Arguments;
                if (!string.IsNullOrEmpty(args) || !File.Exists(target) || !string.Equals(Path.GetFileName(target), "RM-Reset-Lite.exe", StringComparison.OrdinalIgnoreCase)) continue;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(target); if (info.ProductName != Product || info.FileDescription != Product) continue;
                // The original bytes are kept in the receipt so Remove can put the user's shortcut
                // back instead of deleting it.
                string original = Convert.ToBase64String(File.ReadAllBytes(path));
                string temp = Path.Combine(d, "RM-shortcut-" + Guid.NewGuid().ToString("N") + ".lnk");
                LinkRecord ownership = new LinkRecord { Path = path, Target = Exe, Args = "", OriginalBase64 = original };
                // The record is saved before the file is replaced. If the replace fails, the file
                // still points at the old target, LinkMatches rejects it against Exe, and Remove
                // leaves it alone.
                receipt.Links.Add(ownership); SaveReceipt(receipt);
                try {
                    dynamic nln = sh.CreateShortcut(temp);
                    nln.TargetPath = Exe; nln.Arguments = ""; nln.WorkingDirectory = AppDir; nln.IconLocation = Exe + ",0"; nln.Description = Product + " " + Version; nln.Save();
                    File.Replace(temp, path, null);
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
    }
    /// <summary>
    /// Shortcuts created fresh are deleted. Adopted ones are rebuilt from the stored bytes through
    /// a temp file and File.Replace.
    /// </summary>
    static void RestoreOrRemoveLink(LinkRecord l) {
        if (string.IsNullOrEmpty(l.OriginalBase64)) { File.Delete(l.Path); return; }
        string temp = l.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, Convert.FromBase64String(l.OriginalBase64)); File.Replace(temp, l.Path, null); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Removes empty subfolders from the bottom up, so a chain of nested empty folders collapses in
    /// one call; dir itself is kept.
    /// </summary>
    static void EmptyDirectories(string dir) {
        NoLinks(dir);
        foreach (string d in Directory.GetDirectories(dir)) { EmptyDirectories(d); if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
    }
    /// <summary>
    /// Steps run in a fixed order: check that the registration belongs to this root, extract and
    /// verify into a stage folder, then record files and save the receipt before any shortcut is
    /// touched. If a later step fails, Remove still knows every installed file.
    /// </summary>
    static void Install() {
        NoLinks(root); Directory.CreateDirectory(root);
        Receipt receipt = ReadReceipt();
        // An uninstall entry pointing at another root stops the install, so one root cannot take
        // over another installation's registration.
        using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(Reg)) if (existing != null && !string.Equals((string)existing.GetValue("InstallLocation"), root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Registration belongs to a different installation");
        string stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
        // A failed step leaves no stage folder behind, so root can still be removed.
        Dictionary<string,string> files; try { files = Extract(stage);
        if (Directory.Exists(AppDir)) {
            // Reinstalling the same version only checks that the installed files are unchanged. A
            // modified file aborts the run and is left as it is.
            foreach (var f in files) { string p = Safe(AppDir, f.Key); if (!File.Exists(p) || HashFile(p) != f.Value) throw new IOException("Existing version was modified; preserved: " + p); }
            // The staged copies are surplus once the check passes, so they are deleted and the
            // stage folder is removed.
            foreach (var f in files) File.Delete(Safe(stage, f.Key));
            EmptyDirectories(stage); Directory.Delete(stage);
        } else Directory.Move(stage, AppDir);
        } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
        foreach (var f in files) receipt.Files[Version + "/" + f.Key] = f.Value;
        string uninstaller = Path.Combine(AppDir, "Uninstall.exe"), current = Assembly.GetExecutingAssembly().Location;
        // The setup executable copies itself in as the uninstaller; an existing uninstaller with
        // different bytes is kept and the install stops.
        if (File.Exists(uninstaller)) { if (HashFile(uninstaller) != HashFile(current)) throw new IOException("Unknown uninstaller preserved"); } else File.Copy(current, uninstaller);
        receipt.Files[Version + "/Uninstall.exe"] = HashFile(uninstaller); SaveReceipt(receipt);
        if (migrate) UpdateRecordedLinks(receipt);
        // Retargeting and adopting are wrapped around AddLink in this order, so recorded shortcuts
        // are reused first. Adoption then skips anything AddLink has just recorded.
        AddLink(receipt, Desktop, Product, Exe); AddLink(receipt, Programs, Product, Exe);
        if (migrate) UpgradeLegacyLinks(receipt);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Reg)) {
            k.SetValue("DisplayName", "RM Reset Lite 1.2 SDK (RC1)"); k.SetValue("DisplayVersion", Version); k.SetValue("Publisher", "BelriRia");
            k.SetValue("InstallLocation", root); k.SetValue("DisplayIcon", Exe + ",0"); k.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Sums each file's size divided by 1024 with integer division: files of 2,500 and 700
            // bytes give 2 + 0 = 2.
            k.SetValue("EstimatedSize", files.Sum(p => (int)(new FileInfo(Safe(AppDir, p.Key)).Length / 1024)), RegistryValueKind.DWord);
        }
    }
    static void Remove() {
        // ReadReceipt returns an empty receipt when the file is missing, so the explicit check
        // keeps a missing receipt from being treated as a finished removal.
        NoLinks(root); Receipt receipt = ReadReceipt(); if (!File.Exists(Path.Combine(root, "install-receipt.json"))) throw new IOException("Missing receipt");
        // Shortcuts whose target or arguments no longer match their record are left untouched,
        // since they may have been changed since they were recorded.
        foreach (LinkRecord l in receipt.Links) if (LinkLocation(l.Path) && l.Target.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) && LinkMatches(l.Path, l.Target, l.Args)) { NoLinks(Path.GetDirectoryName(l.Path)); RestoreOrRemoveLink(l); }
        // Only files whose current hash equals the recorded one are deleted; edited or replaced
        // files stay, and Safe throws if a path now crosses a rejected reparse point.
        foreach (var f in receipt.Files) { string p = Safe(root, f.Key); if (File.Exists(p) && HashFile(p) == f.Value) File.Delete(p); }
        // The key is deleted only when its InstallLocation is this root; the handle is closed
        // first so the delete is not blocked by an open handle.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Reg)) { if (k != null && string.Equals((string)k.GetValue("InstallLocation"), root, StringComparison.OrdinalIgnoreCase)) { k.Close(); Registry.CurrentUser.DeleteSubKey(Reg); } }
        // The receipt is deleted before the folders are collapsed, so root disappears only when
        // nothing else remains in it.
        File.Delete(Path.Combine(root, "install-receipt.json")); EmptyDirectories(root); if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    }
    static bool Language() {
        using (Form f = new Form { Text = "RM Reset Lite Setup", Width = 420, Height = 170, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
            ComboBox c = new ComboBox { Left = 25, Top = 25, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(new object[] { "Srpski", "English" }); c.SelectedIndex = 0;
            Button ok = new Button { Text = "Nastavi / Continue", Left = 180, Top = 70, Width = 195, DialogResult = DialogResult.OK }; f.Controls.Add(c); f.Controls.Add(ok); f.AcceptButton = ok;
            // Closing the dialog instead of pressing the button returns false, and Main exits with
            // 0 without changes.
            if (f.ShowDialog() != DialogResult.OK) return false; en = c.SelectedIndex == 1; return true;
        }
    }
    static void CheckFramework() {
        // A missing key or a Release value below 528040 stops setup before any file is touched.
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) if (k == null || Convert.ToInt32(k.GetValue("Release", 0)) < 528040) throw new IOException("Microsoft .NET Framework 4.8 is required");
        if (!Environment.Is64BitOperatingSystem) throw new IOException("64-bit Windows required");
    }
    [STAThread] static int Main(string[] a) {
        Application.EnableVisualStyles();
        // qa mode needs exactly two arguments, a qa verb and a root folder; migrate is on for
        // normal runs and for --qa-upgrade only.
        qa = a.Length == 2 && (a[0] == "--qa-install" || a[0] == "--qa-upgrade" || a[0] == "--qa-remove");
        root = qa ? Path.GetFullPath(a[1]) : DefaultRoot;
        migrate = !qa || a[0] == "--qa-upgrade";
        // A qa root must not be a drive root and must contain "installer-qa", so test runs cannot
        // be pointed at an arbitrary folder.
        if (qa && (Path.GetPathRoot(root) == root || !root.Contains("installer-qa"))) return 2;
        bool remove = a.Length > 0 && a[0] == "--remove" && (a.Length == 1 || a.Length == 2 && a[1] == "--en"), doUninstall = a.Length == 1 && a[0] == "--uninstall"; en = remove && a.Length == 2;
        // Any other argument list returns 2 without changes; no arguments means an interactive
        // install.
        if (a.Length > 0 && !qa && !remove && !doUninstall) return 2;
        try {
            using (Mutex m = new Mutex(false, "Local\\RM-Reset-Lite-SDK-Setup")) {
                // Waits up to five seconds for another setup run; an abandoned mutex is taken over
                // as owned.
                bool owned; try { owned = m.WaitOne(5000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Setup already running");
                try {
                    CheckFramework(); if (!qa && !remove && !Language()) return 0;
                    // Any running instance whose executable lies under root blocks the run. A
                    // process whose module path cannot be read also blocks it, because it cannot
                    // be ruled out.
                    foreach (Process p in Process.GetProcessesByName("RM-Reset-Lite")) {
                        try { if (p.MainModule.FileName.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException(T("Zatvorite ovu verziju RM Reset Lite pre nastavka.", "Close this RM Reset Lite version before continuing.")); }
                        catch (Win32Exception) { throw new IOException("Cannot verify running RM process. Close RM before continuing."); }
                    }
                    if (doUninstall) {
                        if (MessageBox.Show(T("Ukloniti novu SDK instalaciju? Istorija, aktivacije i prethodna RM instalacija ostaju sačuvane.", "Remove the SDK installation? History, activations and the previous RM installation are preserved."), Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                        // The uninstaller copies itself to the temp folder and starts that copy
                        // with --remove (and --en after English was chosen), so the file under
                        // AppDir can be deleted. The copy waits on the same mutex, which this
                        // process releases as it returns.
                        string temp = Path.Combine(Path.GetTempPath(), "RM-Lite-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"); File.Copy(Assembly.GetExecutingAssembly().Location, temp); Process.Start(new ProcessStartInfo(temp, en ? "--remove --en" : "--remove") { UseShellExecute = false, CreateNoWindow = true }); return 0;
                    }
                    if (remove || qa && a[0] == "--qa-remove") { Remove(); if (!qa) MessageBox.Show(T("Program je uklonjen. Korisnički podaci i izmenjeni fajlovi su sačuvani.", "Program removed. User data and modified files are preserved."), Product); return 0; }
                    if (!qa && MessageBox.Show(T("Instalirati / ažurirati RM Reset Lite 1.2.5 RC1?\n\nReset brojača otpadnog mastila za Epson.\nEWR SDK 1.4.1. Podrška zavisi od modela i firmvera.\n\nAžurira postojeće RM Reset Lite prečice na novu verziju i pravi rezervnu kopiju. Čuva stare programe, istoriju i aktivacije.\nLokacija: ", "Install / update RM Reset Lite 1.2.5 RC1?\n\nWaste ink counter reset for Epson.\nEWR SDK 1.4.1. Support depends on the model and firmware.\n\nUpdates existing RM Reset Lite shortcuts to this version and backs them up. Preserves old programs, history and activations.\nLocation: ") + root, Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 0;
                    // The program is started from the versioned folder so its working directory
                    // matches the shortcuts.
                    Install(); if (!qa && MessageBox.Show(T("Instalacija je završena. Otvoriti Lite?", "Installation completed. Open Lite?"), Product, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = false, WorkingDirectory = AppDir });
                    return 0;
                } finally { m.ReleaseMutex(); }
            }
        } catch (Exception ex) { if (qa) { Console.Error.WriteLine(ex); File.WriteAllText(Path.Combine(Path.GetDirectoryName(root), "setup-error-" + Guid.NewGuid().ToString("N") + ".txt"), ex.ToString()); } else MessageBox.Show(T("Postupak nije završen. Podaci nisu obrisani.\n\n", "Operation incomplete. User data was not deleted.\n\n")+ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
