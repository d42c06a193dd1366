using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RentaFen
{
    static class Package
    {
        /// <summary>
        /// Must equal both the version in the zip's top folder name and the version field of the
        /// extracted package.json; Install also refuses to replace an installed copy whose version
        /// is higher.
        /// </summary>
        public const string Version = "0.29.11";
        /// <summary>
        /// Expected SHA-256 of the embedded payload stream, in the lowercase hex form that Extract
        /// computes.
        /// </summary>
        public const string Hash = "3edfc0031fba3cb2773e50db6f926e54f920aed7d307cb40d24bba5484e50221";
        /// <summary>
        /// Per-user uninstall entry: Install writes it only when registry is true, and Uninstall
        /// deletes it only when its InstallLocation is this target or it is absent.
        /// </summary>
        public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Dradanor";
        const string LinkProtocol = @"Software\Classes\dradanor";
        /// <summary>
        /// Resolves relative under root and rejects empty, rooted or drive-qualified input. The
        /// result must start with root plus a separator, so root C:\App with "..\x" gives C:\x and
        /// throws, and "." gives C:\App itself, which also throws.
        /// </summary>
        public static string Inside(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":"))
                throw new Exception("Caminho inválido no pacote.");
            var p = Path.GetFullPath(Path.Combine(root, relative));
            if (!p.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Caminho fora da pasta do aplicativo.");
            return p;
        }
        /// <summary>
        /// Parses resources\app\package.json under root; a missing or malformed file throws, and
        /// callers read only its name and version keys.
        /// </summary>
        static Dictionary<string, object> Metadata(string root)
        {
            var text = File.ReadAllText(Path.Combine(root, "resources", "app", "package.json"));
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }
        /// <summary>
        /// Requires both the executable and a package.json whose name matches; Install, Uninstall
        /// and AutoUpdate all call this before touching a folder.
        /// </summary>
        public static void CheckApp(string root)
        {
            if (!File.Exists(Path.Combine(root, "Dradanor.exe")) || (string)Metadata(root)["name"] != "dradanor")
                throw new Exception("Selecione uma pasta válida do Dradanor.");
        }
        /// <summary>
        /// Throws if a running process with the app's name was started from root's executable. If a
        /// process's main module can't be read, the Win32Exception is also turned into an error, so
        /// any unreadable instance blocks the operation. The IOException raised inside the try is
        /// not a Win32Exception and passes straight out.
        /// </summary>
        static void Closed(string root)
        {
            foreach (var p in Process.GetProcessesByName("Dradanor"))
                using (p)
                {
                    try
                    {
                        if (string.Equals(p.MainModule.FileName, Path.Combine(root, "Dradanor.exe"), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Feche o Dradanor antes de continuar.");
                    }
                    catch (Win32Exception)
                    {
                        throw new IOException("Feche as janelas do Dradanor antes de continuar.");
                    }
                }
        }
        static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }
        /// <summary>
        /// Directory.Move carries a whole subtree in one step; both branches throw if target
        /// already exists, which the rollback in Install relies on being clear.
        /// </summary>
        static void Move(string source, string target)
        {
            if (Directory.Exists(source)) Directory.Move(source, target);
            else File.Move(source, target);
        }
        /// <summary>
        /// Recursive copy that refuses reparse points at every level. File.Copy does not overwrite,
        /// so an existing file at the target throws.
        /// </summary>
        static void CopyData(string source, string target)
        {
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("A importação não aceita links de pasta.");
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("A importação não aceita links de arquivo.");
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            foreach (var folder in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(folder);
                // Ignore only Electron caches inside the Chromium profile; keep all user/session files.
                if (source.IndexOf("desktop-profile", StringComparison.OrdinalIgnoreCase) >= 0
                    && new string[] { "Cache", "Code Cache", "GPUCache", "ShaderCache", "DawnCache" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;
                // The cache filter tests the source path, so those folder names are skipped at any
                // depth below a folder whose path contains desktop-profile.
                CopyData(folder, Path.Combine(target, name));
            }
        }
        /// <summary>
        /// Hashes the whole resource stream, rewinds it, then checks every entry before writing it
        /// under stage. It finishes by requiring the extracted tree to pass CheckApp with a
        /// matching version.
        /// </summary>
        static void Extract(string stage, Action<string> progress)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("DradanorPayload"))
            {
                if (input == null) throw new Exception("Pacote não encontrado.");
                progress("Verificando a integridade do pacote…");
                using (var sha = SHA256.Create())
                {
                    var actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                    if (actual != Hash) throw new Exception("O instalador está danificado (SHA-256 incorreto).");
                }
                // Hashing read the stream to its end; without the rewind ZipArchive would find no
                // central directory.
                input.Position = 0;
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    const string prefix = "Dradanor-Portatil-" + Version + "/";
                    // total sums declared uncompressed sizes; paths catches two entries mapping to
                    // one destination, compared without case.
                    long total = 0; var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (archive.Entries.Count > 30000) throw new Exception("Pacote acima do limite.");
                    foreach (var entry in archive.Entries)
                    {
                        var clean = entry.FullName.Replace('\\', '/');
                        // Every entry must sit under the versioned top folder. The high 16 bits of
                        // ExternalAttributes hold a Unix mode, and file type 0xA000 marks a
                        // symbolic link, which is refused.
                        if (!clean.StartsWith(prefix, StringComparison.Ordinal) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                            throw new Exception("Conteúdo inseguro no pacote.");
                        var relative = clean.Substring(prefix.Length);
                        // The entry for the top folder itself leaves an empty relative path and is
                        // skipped.
                        if (relative.Length == 0) continue;
                        var parts = relative.Split('/');
                        if (parts.Any(p => p == ".." || p == ".")) throw new Exception("Conteúdo inseguro no pacote.");
                        var destination = Inside(stage, relative.Replace('/', '\\'));
                        if (!paths.Add(destination)) throw new Exception("Arquivo duplicado no pacote.");
                        total += entry.Length;
                        // 4294967296 bytes is 4 GiB, the cap on the summed uncompressed size.
                        if (total > 4294967296L) throw new Exception("Pacote acima do limite.");
                        // A trailing slash marks a directory entry, so folders under dados are
                        // still created while files there are skipped below.
                        if (clean.EndsWith("/")) Directory.CreateDirectory(destination);
                        else
                        {
                            // Files under a top-level dados folder are never extracted, so the
                            // payload cannot carry user data into the target.
                            if (parts[0].Equals("dados", StringComparison.OrdinalIgnoreCase)) continue;
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            using (var streamIn = entry.Open()) using (var streamOut = File.Create(destination)) streamIn.CopyTo(streamOut);
                        }
                    }
                }
            }
            CheckApp(stage);
            if ((string)Metadata(stage)["version"] != Version) throw new Exception("Versão do pacote incorreta.");
        }
        /// <summary>
        /// Returns the backup folder path. import may be null or blank to skip importing, links is
        /// the folder for the desktop shortcut, and registry controls the protocol, Start menu and
        /// uninstall entries.
        /// </summary>
        public static string Install(string target, string import, string links, bool registry, Action<string> progress)
        {
            // Trimming the trailing backslash makes the root test work: "C:\" becomes "C:", which
            // equals its trimmed root and throws.
            target = Path.GetFullPath(target).TrimEnd('\\');
            if (target == Path.GetPathRoot(target).TrimEnd('\\')) throw new Exception("Pasta de instalação inválida.");
            // A non-empty target must be either an existing install, which is checked, closed and
            // not newer, or hold nothing but dados and servidor.json.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            {
                if (File.Exists(Path.Combine(target, "Dradanor.exe")))
                {
                    CheckApp(target); Closed(target);
                    // System.Version compares numerically, so 0.29.11 is older than 0.30.0; an
                    // equal version is allowed and reinstalls.
                    if (new Version((string)Metadata(target)["version"]) > new Version(Version))
                        throw new Exception("Já existe uma versão mais recente instalada.");
                }
                else if (Directory.EnumerateFileSystemEntries(target).Any(p => Path.GetFileName(p) != "dados" && Path.GetFileName(p) != "servidor.json"))
                    throw new Exception("A pasta de destino não pertence ao Dradanor.");
            }
            if (Directory.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("A pasta de instalação não pode ser um link.");
            // The stage sits beside the target with a random suffix, so the later Directory.Move
            // calls stay on one volume.
            string stageRoot = target + ".stage-" + Guid.NewGuid().ToString("N");
            string payload = Path.Combine(stageRoot, "payload"), data = Path.Combine(stageRoot, "imported-data");
            try
            {
                Directory.CreateDirectory(payload);
                Extract(payload, progress);
                // updates is ignored because it holds this installer's own backups, not user data.
                bool hadData = Directory.Exists(Path.Combine(target, "dados")) && Directory.EnumerateFileSystemEntries(Path.Combine(target, "dados")).Any(p => Path.GetFileName(p) != "updates");
                if (!string.IsNullOrWhiteSpace(import))
                {
                    import = Path.GetFullPath(import).TrimEnd('\\');
                    if (string.Equals(target, import, StringComparison.OrdinalIgnoreCase)) throw new Exception("Escolha a pasta antiga, diferente da instalação nova.");
                    CheckApp(import); Closed(import);
                    // Import runs only into an empty data folder; this comes after the import
                    // folder passes CheckApp and Closed.
                    if (hadData) throw new Exception("Esta instalação já possui dados. A importação foi cancelada para não sobrescrevê-los.");
                    progress("Copiando dados do portátil, sem alterar a pasta antiga…");
                    var from = Path.Combine(import, "dados");
                    if (Directory.Exists(from))
                    {
                        if ((File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0) throw new IOException("A pasta de dados não pode ser um link.");
                        Directory.CreateDirectory(data);
                        // The old folder's updates is skipped and the old folder is only read,
                        // never changed.
                        foreach (var sub in Directory.GetFileSystemEntries(from)) if (!Path.GetFileName(sub).Equals("updates", StringComparison.OrdinalIgnoreCase))
                        {
                            var destination = Path.Combine(data, Path.GetFileName(sub));
                            if (Directory.Exists(sub)) CopyData(sub, destination);
                            else { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) throw new IOException("Link de arquivo não permitido."); File.Copy(sub, destination); }
                        }
                    }
                    var oldServer = Path.Combine(import, "servidor.json");
                    // An imported servidor.json replaces the packaged one in the stage, but it is
                    // still not placed if the target already has one.
                    if (File.Exists(oldServer)) File.Copy(oldServer, Path.Combine(payload, "servidor.json"), true);
                }
                // The uninstaller resource is optional; without it no Uninstall.exe is placed or
                // listed.
                using (var uninstaller = Assembly.GetExecutingAssembly().GetManifestResourceStream("DradanorUninstaller"))
                    if (uninstaller != null) using (var output = File.Create(Path.Combine(payload, "Uninstall.exe"))) uninstaller.CopyTo(output);
                // Relative paths are taken before the stage is moved into place, by stripping the
                // payload path and its separator. servidor.json is left out, so Uninstall never
                // deletes it.
                var installedFiles = Directory.GetFiles(payload, "*", SearchOption.AllDirectories).Select(p => p.Substring(payload.Length + 1)).Where(p => p != "servidor.json").ToList();
                Directory.CreateDirectory(target);
                // The backup lives inside the target's data area under a fresh install-<guid>
                // folder; the folder is created even when nothing is displaced.
                string backup = Inside(target, @"dados\updates\install-" + Guid.NewGuid().ToString("N") + "\\backup");
                Directory.CreateDirectory(backup);
                var moved = new List<string>(); var replaced = new List<string>(); var importPlaced = new List<string>();
                try
                {
                    progress("Instalando Dradanor " + Version + "…");
                    // Only top-level entries move, in name order, so each swap is one Move.
                    foreach (var source in Directory.GetFileSystemEntries(payload).OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                    {
                        var name = Path.GetFileName(source); var destination = Inside(target, name);
                        if (name.Equals("dados", StringComparison.OrdinalIgnoreCase)) continue;
                        if (name.Equals("servidor.json", StringComparison.OrdinalIgnoreCase) && File.Exists(destination)) continue;
                        // moved lists displaced names and replaced lists placed names; the catch
                        // block uses both to undo the swaps.
                        if (Exists(destination)) { Move(destination, Inside(backup, name)); moved.Add(name); }
                        Move(source, destination); replaced.Add(name);
                    }
                    if (Directory.Exists(data))
                        foreach (var source in Directory.GetFileSystemEntries(data))
                        {
                            // Imported entries go into target\dados; a name clash makes Move throw
                            // and starts the rollback.
                            var name = Path.GetFileName(source); Move(source, Inside(Path.Combine(target, "dados"), name)); importPlaced.Add(name);
                        }
                }
                catch (Exception ex)
                {
                    // Undo runs in reverse: imported data returns to the stage, new entries return
                    // to payload, and only then can displaced entries reclaim their names from the
                    // backup.
                    foreach (var name in importPlaced.AsEnumerable().Reverse()) Move(Inside(Path.Combine(target, "dados"), name), Inside(data, name));
                    foreach (var name in replaced.AsEnumerable().Reverse()) Move(Inside(target, name), Inside(payload, name));
                    foreach (var name in moved.AsEnumerable().Reverse()) Move(Inside(backup, name), Inside(target, name));
                    throw new IOException("Não foi possível instalar. Os arquivos antigos foram restaurados. Backup: " + backup, ex);
                }
                // Uninstall refuses to run without this marker file.
                File.WriteAllText(Path.Combine(target, ".dradanor-installed"), "1");
                // The marker and the manifest list themselves, so Uninstall deletes them too.
                installedFiles.AddRange(new[] { ".dradanor-installed", "installed-files.txt" });
                File.WriteAllLines(Path.Combine(target, "installed-files.txt"), installedFiles);
                progress("Criando atalhos…");
                Directory.CreateDirectory(links);
                Shortcut(Path.Combine(links, "Dradanor.lnk"), target);
                if (registry)
                {
                    RegisterLink(target);
                    string startFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dradanor");
                    Directory.CreateDirectory(startFolder); Shortcut(Path.Combine(startFolder, "Dradanor.lnk"), target);
                    // UninstallString quotes the uninstaller path; NoModify and NoRepair are set
                    // to 1.
                    using (var key = Registry.CurrentUser.CreateSubKey(Key))
                    {
                        key.SetValue("DisplayName", "Dradanor"); key.SetValue("DisplayVersion", Version); key.SetValue("Publisher", "Dradanor");
                        key.SetValue("InstallLocation", target); key.SetValue("DisplayIcon", Path.Combine(target, "Dradanor.exe"));
                        key.SetValue("UninstallString", "\"" + Path.Combine(target, "Uninstall.exe") + "\""); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
                    }
                }
                return backup;
            }
            finally
            {
                // The stage is removed whether or not the install succeeded; cleanup failures are
                // ignored so that they never hide the install's own result.
                try
                {
                    // Files go first and then folders deepest first, by path length, because a
                    // non-recursive Directory.Delete needs an empty folder.
                    foreach (var file in Directory.GetFiles(stageRoot, "*", SearchOption.AllDirectories)) File.Delete(file);
                    foreach (var dir in Directory.GetDirectories(stageRoot, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length)) Directory.Delete(dir, false);
                    Directory.Delete(stageRoot, false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// Registers a per-user URL protocol whose open command is the quoted executable path with
        /// no argument.
        /// </summary>
        static void RegisterLink(string target)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(LinkProtocol))
            {
                key.SetValue("", "URL:Dradanor"); key.SetValue("URL Protocol", "");
                using (var command = key.CreateSubKey(@"shell\open\command"))
                    command.SetValue("", "\"" + Path.Combine(target, "Dradanor.exe") + "\"");
            }
        }
        /// <summary>
        /// Deletes the protocol only when its command points at this target's executable, so a
        /// protocol registered by another install stays.
        /// </summary>
        static void UnregisterLink(string target)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(LinkProtocol + @"\shell\open\command"))
                if (key == null || !string.Equals(key.GetValue("") as string, "\"" + Path.Combine(target, "Dradanor.exe") + "\"", StringComparison.OrdinalIgnoreCase)) return;
            Registry.CurrentUser.DeleteSubKeyTree(LinkProtocol, false);
        }
        /// <summary>
        /// Builds a .lnk through late-bound WScript.Shell COM calls, using the ProgID lookup when
        /// Type.GetType yields null. Both COM objects are released even if a property set fails.
        /// </summary>
        public static void Shortcut(string file, string target)
        {
            var shellType = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(shellType);
            var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
            var type = link.GetType();
            try
            {
                type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "Dradanor.exe") });
                type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { target });
                type.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Dradanor" });
                type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, @"resources\app\desktop\assets\dradanor.ico") });
                type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally { if (Marshal.IsComObject(link)) Marshal.ReleaseComObject(link); if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell); }
        }
        public static void Launch(string target)
        {
            // UseShellExecute must be false for EnvironmentVariables to be editable.
            var info = new ProcessStartInfo(Path.Combine(target, "Dradanor.exe")) { WorkingDirectory = target, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Normal };
            // Keeps the child from inheriting this variable from the current environment.
            info.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            Process.Start(info);
        }
        /// <summary>
        /// Checks every manifest entry before deleting anything, so a bad entry aborts with nothing
        /// removed.
        /// </summary>
        public static void Uninstall(string target, string links, bool registry)
        {
            target = Path.GetFullPath(target); CheckApp(target); Closed(target);
            if (!File.Exists(Path.Combine(target, ".dradanor-installed"))) throw new Exception("Instalação não identificada.");
            // A missing manifest throws here, before any deletion.
            var recorded = File.ReadAllLines(Path.Combine(target, "installed-files.txt"));
            var folders = new HashSet<string>();
            foreach (var relative in recorded)
            {
                var source = Inside(target, relative);
                var check = source;
                // Walks from the entry up to the target and checks each existing level for a
                // reparse point: for a\b.txt under C:\App it checks C:\App\a\b.txt, then C:\App\a,
                // then C:\App, and stops.
                while (check.Length >= target.TrimEnd('\\').Length)
                {
                    if (Exists(check) && (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0) throw new Exception("O manifesto aponta para um link.");
                    if (string.Equals(check, target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
                    check = Path.GetDirectoryName(check);
                }
                // Entries under dados and servidor.json are refused, so user data survives even if
                // the manifest is edited.
                if (relative.Split('\\', '/')[0].Equals("dados", StringComparison.OrdinalIgnoreCase) ||
                    relative.Equals("servidor.json", StringComparison.OrdinalIgnoreCase)) throw new Exception("Manifesto inválido: dados protegidos.");
                var folder = Path.GetDirectoryName(source);
                // Gathers every ancestor folder strictly below the target for removal once the
                // files are gone.
                while (folder.Length > target.TrimEnd('\\').Length) { folders.Add(folder); folder = Path.GetDirectoryName(folder); }
            }
            foreach (var relative in recorded)
            {
                var file = Inside(target, relative);
                // Only files are deleted; entries already missing are skipped.
                if (File.Exists(file)) File.Delete(file);
            }
            // Deepest folders go first; a folder that still holds files throws IOException and is
            // left in place.
            foreach (var folder in folders.OrderByDescending(p => p.Length))
                try { Directory.Delete(folder, false); } catch (IOException) { }
            // The desktop shortcut is deleted whatever install it points to.
            string link = Path.Combine(links, "Dradanor.lnk");
            if (File.Exists(link)) File.Delete(link);
            if (registry)
            {
                UnregisterLink(target);
                // The uninstall entry and the Start menu shortcut are kept when the entry names
                // another installation folder.
                using (var key = Registry.CurrentUser.OpenSubKey(Key))
                    if (key != null && !string.Equals(key.GetValue("InstallLocation") as string, target.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
                // With false, a missing key raises no error.
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dradanor");
                if (File.Exists(Path.Combine(folder, "Dradanor.lnk"))) File.Delete(Path.Combine(folder, "Dradanor.lnk"));
                // The Start menu folder is removed only if it is empty.
                try { Directory.Delete(folder, false); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// One-shot gate for the end of an install. Finish returns false until Ready has been called,
    /// and again after it has once returned true. The launch callback runs only when open is true,
    /// and finished is set only after launch returns, so an exception thrown by launch leaves the
    /// gate open for a retry.
    /// </summary>
    sealed class InstallCompletion
    {
        readonly Action launch;
        bool ready;
        bool finished;
        public InstallCompletion(Action launch) { this.launch = launch; }
        public void Ready() { ready = true; }
        public bool Finish(bool open)
        {
            if (!ready || finished) return false;
            if (open) launch();
            finished = true;
            return true;
        }
    }

    static class Program
    {
        /// <summary>
        /// Runs an unattended update from a JSON config with target, version, sha256 and pid keys,
        /// plus links and noRestart in test mode. Returns 0 on success and 1 on failure, after
        /// writing a failure record and the exception to the log.
        /// </summary>
        internal static int AutoUpdate(string config, bool test)
        {
            var json = File.ReadAllText(config, Encoding.UTF8);
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            string target = Path.GetFullPath((string)data["target"]);
            string version = (string)data["version"];
            string hash = (string)data["sha256"];
            Package.CheckApp(target);
            string updates = Path.GetDirectoryName(Path.GetFullPath(config));
            // The trailing separator keeps a sibling folder such as updates2 from passing the
            // prefix test.
            string root = Path.Combine(target, "dados", "updates") + Path.DirectorySeparatorChar;
            if (!updates.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Configuração fora da pasta de atualizações.");
            string failure = Path.Combine(root, "auto-update-failed.json");
            string log = Path.Combine(updates, "install.log");
            try
            {
                int pid = Convert.ToInt32(data["pid"]);
                // Waits up to 90000 ms, or 90 seconds, for the given process to exit;
                // GetProcessById throws ArgumentException when that process is already gone, and
                // this is ignored.
                if (pid > 0) try { using (var process = Process.GetProcessById(pid)) if (!process.WaitForExit(90000)) throw new Exception("O Dradanor não fechou a tempo."); } catch (ArgumentException) { }
                if (version != Package.Version) throw new Exception("A versão do instalador difere da publicação.");
                // Hashes this running executable and compares it with the config's sha256 without
                // regard to case.
                using (var file = File.OpenRead(Application.ExecutablePath)) using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != hash.ToLowerInvariant()) throw new Exception("SHA-256 do instalador inválido.");
                Thread.Sleep(1500);
                string links = test ? (string)data["links"] : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                bool registry = false;
                // Outside test mode the registry entries are refreshed only if the existing
                // uninstall entry names this exact target.
                if (!test) using (var key = Registry.CurrentUser.OpenSubKey(Package.Key)) registry = key != null && string.Equals(key.GetValue("InstallLocation") as string, target, StringComparison.OrdinalIgnoreCase);
                // No import is done, and progress messages are appended to install.log beside the
                // config.
                Package.Install(target, null, links, registry, message => File.AppendAllText(log, message + Environment.NewLine));
                if (File.Exists(failure)) File.Delete(failure);
                // Relaunches the app except in test mode with noRestart set to true.
                if (!test || !data.ContainsKey("noRestart") || !(bool)data["noRestart"]) Package.Launch(target);
                return 0;
            }
            catch (Exception ex)
            {
                File.AppendAllText(log, ex + Environment.NewLine);
                // The failure record stores the config's sha256 under the key version, with the
                // exception message as reason.
                File.WriteAllText(failure, new JavaScriptSerializer().Serialize(new { version = hash, reason = ex.Message }));
                if (!test)
                {
                    // Outside test mode the installed copy is started again, and any error from
                    // that start is ignored.
                    try { Package.Launch(target); } catch { }
                    MessageBox.Show("A atualização não foi concluída. A versão anterior foi preservada.\n" + ex.Message, "Dradanor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The trailing backslash is trimmed so the comparison with args[1] below can
                // match.
                string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string target = args.Length == 2 && args[0] == "--target" ? args[1] : own;
                // When no other target was given, the program copies itself to the temp folder and
                // runs that copy with --target. Uninstall then runs from outside the install
                // folder, so Uninstall.exe listed in the manifest can be deleted. The temp copy is
                // left behind.
                if (target == own)
                {
                    string copy = Path.Combine(Path.GetTempPath(), "Dradanor-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, copy);
                    Process.Start(new ProcessStartInfo(copy, "--target \"" + target + "\"") { UseShellExecute = false });
                    return 0;
                }
                // The default button is No, so pressing Enter cancels.
                if (MessageBox.Show("Remover o Dradanor? Seu login e configurações serão mantidos.", "Dradanor", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;
                // Uninstall always runs with registry true and the user's desktop as the shortcut
                // folder.
                Package.Uninstall(target, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true);
                MessageBox.Show("Dradanor removido. Seus dados foram preservados.", "Dradanor");
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Dradanor · não foi possível concluir", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
