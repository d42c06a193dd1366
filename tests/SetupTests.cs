/*
 * Exercises Package install, reinstall and uninstall, Package.Inside path checks,
 * InstallCompletion, SetupWindow and the auto-update entry point, which runs as a child mono
 * process. Most tests install into unique temporary folders from Folder, but they share the
 * desktop, the start menu and the Package.Key registry entry under the current user. The
 * auto-update tests check results through the files the child process leaves under dados/updates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RentaFen
{
    // Run by the Test target of RentaFen.Tests.csproj, which points HOME at a fresh folder.
    public class SetupTests
    {
        /// <summary>
        /// Desktop shortcuts land here, so the window and uninstall tests share it.
        /// </summary>
        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// A fresh GUID folder per call keeps tests apart, and the last segment is always Dradanor,
        /// which the Inside test relies on for its sibling Dradanor2 path.
        /// </summary>
        static string Folder() { return Path.Combine(Path.GetTempPath(), "rentafen-" + Guid.NewGuid().ToString("N"), "Dradanor"); }
        /// <summary>
        /// Shortcuts go to a sibling "-links" folder rather than the desktop, and the folder is
        /// returned so tests can alter it afterwards.
        /// </summary>
        static string Installed(string target = null) { target = target ?? Folder(); Package.Install(target, null, target + "-links", false, _ => { }); return target; }
        /// <summary>
        /// Runs the message loop until the condition holds, so work the window started can report
        /// back, and fails after 60 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(60);
            while (!done()) { Assert.True(DateTime.Now < end, "tempo esgotado"); Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void SetupWindowInstallsAndConcluirCloses()
        {
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dradanor");
            using (var window = new SetupWindow())
            {
                window.Show();
                // The window's only button starts the install, shows "Concluir" once it is done,
                // and is clicked again to close.
                var button = window.Controls.OfType<Button>().Single();
                button.PerformClick();
                Pump(() => button.Text == "Concluir");
                foreach (var file in File.ReadAllLines(Path.Combine(target, "installed-files.txt"))) Assert.True(File.Exists(Path.Combine(target, file)), file);
                Assert.True(File.Exists(Path.Combine(target, ".dradanor-installed")));
                Assert.False(File.Exists(Path.Combine(target, "dados", "LEIA.txt")));
                Assert.True(File.Exists(Path.Combine(Desktop, "Dradanor.lnk")));
                // The registry entry records where the window installed.
                using (var key = Registry.CurrentUser.OpenSubKey(Package.Key)) Assert.Equal(target, key.GetValue("InstallLocation"));
                // The checkbox is cleared first, so the test expects the second click only to
                // dispose the window.
                window.Controls.OfType<CheckBox>().Single().Checked = false;
                button.PerformClick();
                Assert.True(window.IsDisposed);
            }
        }

        [Fact]
        public void UninstallRemovesTheManifestAndKeepsData()
        {
            var target = Folder(); var other = Folder();
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dradanor", "Dradanor.lnk");
            // Both installs share the desktop and the true flag, so the registry entry ends up
            // pointing at the later folder, other.
            Package.Install(target, null, Desktop, true, _ => { });
            Package.Install(other, null, Desktop, true, _ => { });
            File.WriteAllText(Path.Combine(target, "dados", "perfil.txt"), "usuário");
            // Uninstalling one copy leaves only dados, with user data inside, and servidor.json,
            // and keeps the shared start menu link and registry entry for the remaining copy.
            Package.Uninstall(target, Desktop, true);
            Assert.Equal(new[] { "dados", "servidor.json" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine(target, "dados", "perfil.txt")));
            using (var key = Registry.CurrentUser.OpenSubKey(Package.Key)) Assert.Equal(other, key.GetValue("InstallLocation"));
            Assert.True(File.Exists(startMenu));

            // Removing the last copy removes the shared links, the registry entry and the dradanor
            // class key.
            Package.Uninstall(other, Desktop, true);
            Assert.False(File.Exists(Path.Combine(Desktop, "Dradanor.lnk")));
            Assert.False(File.Exists(startMenu));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Package.Key));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\dradanor"));
        }

        /// <summary>
        /// Writes a config in its own GUID folder under dados/updates, runs this build of the
        /// installer with --auto-update-test, and kills it if it hangs past 60 seconds. It requires
        /// an install.log beside the config and returns the child's exit code.
        /// </summary>
        static int AutoUpdate(string target, string sha256)
        {
            var config = Path.Combine(target, "dados", "updates", Guid.NewGuid().ToString("N"), "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { target, version = Package.Version, sha256, pid = 0, links = target + "-links", noRestart = true }));
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(SetupWindow).Assembly.Location + "\" --auto-update-test \"" + config + "\"") { UseShellExecute = false }))
            {
                var exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited, "tempo esgotado");
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(config), "install.log")));
                return process.ExitCode;
            }
        }

        [Fact]
        public void AutoUpdateInstallsOverTheExistingCopy()
        {
            var target = Installed();
            var app = Path.Combine(target, "Dradanor.exe");
            File.WriteAllText(app, "antigo");
            // A hash of "00" cannot match, so the run exits with 1, records the error in
            // auto-update-failed.json and leaves the old executable alone.
            Assert.Equal(1, AutoUpdate(target, "00"));
            Assert.Contains("SHA-256 do instalador inválido.", File.ReadAllText(Path.Combine(target, "dados", "updates", "auto-update-failed.json")));
            Assert.Equal("antigo", File.ReadAllText(app));
            // The link is deleted so the successful run below must recreate it.
            File.Delete(target + "-links/Dradanor.lnk");

            string hash;
            // BitConverter gives uppercase hex pairs joined by dashes, and the dashes are removed
            // to form the expected hash of the running assembly.
            using (var file = File.OpenRead(typeof(SetupWindow).Assembly.Location)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            Assert.Equal(0, AutoUpdate(target, hash));
            Assert.NotEqual("antigo", File.ReadAllText(app));
            // The replaced executable survives in the backup folder of some install-* folder.
            Assert.Contains("antigo", Directory.GetDirectories(Path.Combine(target, "dados", "updates"), "install-*").Select(d => Path.Combine(d, "backup", "Dradanor.exe")).Where(File.Exists).Select(File.ReadAllText));
            Assert.False(File.Exists(Path.Combine(target, "dados", "updates", "auto-update-failed.json")));
            Assert.True(File.Exists(target + "-links/Dradanor.lnk"));
        }

        [Fact]
        public void InsideRefusesPathsThatLeaveTheRoot()
        {
            var root = Folder();
            // Absolute paths and names with a colon fail with one message, and relative paths that
            // climb out of the root fail with another.
            Assert.Equal("Caminho inválido no pacote.", Assert.Throws<Exception>(() => Package.Inside(root, "/etc/passwd")).Message);
            Assert.Equal("Caminho inválido no pacote.", Assert.Throws<Exception>(() => Package.Inside(root, "a:b")).Message);
            Assert.Equal("Caminho fora da pasta do aplicativo.", Assert.Throws<Exception>(() => Package.Inside(root, "../fora")).Message);
            // Dradanor2 shares the root's name as a prefix but is a sibling folder, so it still
            // counts as outside.
            Assert.Equal("Caminho fora da pasta do aplicativo.", Assert.Throws<Exception>(() => Package.Inside(root, "../Dradanor2/a")).Message);
        }

        [Fact]
        public void InstallRefusesForeignAndNewerFolders()
        {
            var foreign = Folder();
            Directory.CreateDirectory(foreign);
            File.WriteAllText(Path.Combine(foreign, "outro.txt"), "");
            // A non-empty folder without an earlier install is refused.
            Assert.Equal("A pasta de destino não pertence ao Dradanor.", Assert.Throws<Exception>(() => Installed(foreign)).Message);
            var target = Folder();
            // Passing the foreign folder as the second argument is refused, and no
            // Dradanor.stage-* folder is left behind.
            Assert.Equal("Selecione uma pasta válida do Dradanor.", Assert.Throws<Exception>(() => Package.Install(target, foreign, target + "-links", false, _ => { })).Message);
            Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(target), "Dradanor.stage-*"));

            var newer = Installed();
            // The test expects version 0.30.0 to rank above Package.Version, so the install
            // refuses to downgrade.
            File.WriteAllText(Path.Combine(newer, "resources", "app", "package.json"), "{\"name\":\"dradanor\",\"version\":\"0.30.0\"}");
            Assert.Equal("Já existe uma versão mais recente instalada.", Assert.Throws<Exception>(() => Installed(newer)).Message);
        }

        [Fact]
        public void ReinstallKeepsServerSettingsAndBacksUpOldFiles()
        {
            var target = Installed();
            File.WriteAllText(Path.Combine(target, "servidor.json"), "meu");
            File.WriteAllText(Path.Combine(target, "Dradanor.exe"), "antigo");
            // Reinstalling returns the backup folder, which holds the replaced executable, while
            // servidor.json keeps the user's contents.
            var backup = Package.Install(target, null, target + "-links", false, _ => { });
            Assert.Equal("meu", File.ReadAllText(Path.Combine(target, "servidor.json")));
            Assert.Equal("antigo", File.ReadAllText(Path.Combine(backup, "Dradanor.exe")));
            Assert.NotEqual("antigo", File.ReadAllText(Path.Combine(target, "Dradanor.exe")));
        }

        [Fact]
        public void CompletionFinishesOnceAfterReadyAndRetriesAFailedLaunch()
        {
            var launches = 0;
            // The first launch throws, and any later launch succeeds.
            var completion = new InstallCompletion(() => { if (++launches == 1) throw new InvalidOperationException(); });
            // Finish before Ready returns false without launching.
            Assert.False(completion.Finish(true));
            completion.Ready();
            // A failed launch passes its exception out and leaves the completion unfinished, so
            // the next call retries. After one success, further calls return false, which makes
            // two launches in all.
            Assert.Throws<InvalidOperationException>(() => completion.Finish(true));
            Assert.True(completion.Finish(true));
            Assert.False(completion.Finish(true));
            Assert.Equal(2, launches);
        }

        [Fact]
        public void UninstallRefusesBeforeDeleting()
        {
            var target = Installed();
            // Without the marker file, uninstall refuses to run.
            File.Delete(Path.Combine(target, ".dradanor-installed"));
            Assert.Equal("Instalação não identificada.", Assert.Throws<Exception>(() => Package.Uninstall(target, target + "-links", false)).Message);

            target = Installed();
            File.WriteAllLines(Path.Combine(target, "installed-files.txt"), new[] { "Dradanor.exe", "dados/perfil.txt" });
            // A manifest that names something under dados is rejected before anything is deleted,
            // so Dradanor.exe is still present.
            Assert.Equal("Manifesto inválido: dados protegidos.", Assert.Throws<Exception>(() => Package.Uninstall(target, target + "-links", false)).Message);
            Assert.True(File.Exists(Path.Combine(target, "Dradanor.exe")));
        }
    }
}
