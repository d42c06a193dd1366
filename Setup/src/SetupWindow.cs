/*
 * Shows a fixed-size setup dialog that installs Dradanor into a per-user folder and reports
 * progress without needing administrator rights. Its single button starts the install on a
 * background STA thread, and that thread posts status text and the final outcome back to the UI
 * thread through BeginInvoke. After success the same button becomes "Concluir", and its next click
 * passes the checkbox choice to InstallCompletion. The busy flag stops the window from closing
 * while the worker runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RentaFen
{
    internal sealed class SetupWindow : Form
    {
        /// <summary>
        /// The install folder sits under LocalApplicationData, so no elevation is needed. The same
        /// path goes to Package.Install and, through the completion callback, to Package.Launch.
        /// </summary>
        private readonly string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Dradanor");
        private readonly Panel sponsorBanner = new Panel();
        private readonly Label status = new Label();
        private readonly Button install = new Button();
        private readonly CheckBox run = new CheckBox();
        /// <summary>
        /// The constructor builds this with a launch callback bound to target. ShowCompletion marks
        /// it ready before FinishInstall can call Finish.
        /// </summary>
        private readonly InstallCompletion completion;
        /// <summary>
        /// Set by BeginInstall and cleared on either outcome of the worker. It drives the
        /// FormClosing cancel.
        /// </summary>
        private bool busy;
        private bool completed;

        public SetupWindow()
        {
            completion = new InstallCompletion(() => Package.Launch(target));
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "Instalar Dradanor " + Package.Version; Width = 660; Height = 300; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new Font("Segoe UI", 10F);
            Label title = new Label{ Text = "Dradanor " + Package.Version, Left = 24, Top = 20, Width = 580, Height = 30, Font = new Font("Segoe UI", 17F, FontStyle.Bold)};
            Label location = new Label{ Text = "Instalação sem administrador:\n" + target, Left = 24, Top = 64, Width = 600, Height = 48};
            run.Text = "Abrir Dradanor ao terminar"; run.Checked = true; run.SetBounds(24, 120, 580, 28);
            status.SetBounds(24, 155, 600, 35); status.Text = "Feche o Dradanor antes de instalar.";
            // The completed flag decides the button's role, first installing and later finishing.
            install.Text = "Instalar e criar atalhos"; install.SetBounds(350, 199, 276, 36); install.Click += (s, e) => { if (completed) FinishInstall(); else BeginInstall(); };
            sponsorBanner.SetBounds(24, 194, 602, 76); sponsorBanner.BackColor = Color.FromArgb(24, 31, 42); sponsorBanner.ForeColor = Color.FromArgb(166, 245, 215); sponsorBanner.Visible = false;
            sponsorBanner.Controls.Add(new Label { Text = "PUBLICIDADE · EXEMPLO", Left = 16, Top = 10, Width = 560, Height = 20 });
            sponsorBanner.Controls.Add(new Label { Text = "Espaço para seu patrocinador", Left = 16, Top = 34, Width = 560, Height = 27, Font = new Font(Font, FontStyle.Bold) });
            Controls.AddRange(new Control[]{title, location, run, status, sponsorBanner, install});
            // Closing is refused while busy, so the window stays open until the worker has posted
            // its result.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        }
        /// <summary>
        /// Reached on the UI thread through BeginInvoke from the worker.
        /// </summary>
        public void ShowCompletion() { busy = false; completed = true; completion.Ready(); status.Text = "Instalação concluída. Clique em Concluir para finalizar."; install.Text = "Concluir"; install.Enabled = true; run.Enabled = true; }
        private void FinishInstall()
        {
            install.Enabled = false;
            // The window closes only when Finish returns true. After an exception the button is
            // re-enabled, so Concluir can be retried.
            try { if (completion.Finish(run.Checked)) Close(); }
            catch (Exception error) { install.Enabled = true; status.Text = "Instalado. Não foi possível abrir o Dradanor."; MessageBox.Show("Clique em Concluir para tentar novamente ou abra pelo atalho. " + error.Message, "Dradanor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private void BeginInstall()
        {
            // Disabling both controls keeps a second click from starting another thread and keeps
            // the checkbox fixed during the install.
            busy = true; install.Enabled = run.Enabled = false;
            var t = new Thread(() => {
                // Each status string and the completion call are posted with BeginInvoke, because
                // the worker must not touch controls directly.
                try { Package.Install(target, null, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true, text => BeginInvoke((Action)(() => status.Text = text))); BeginInvoke((Action)ShowCompletion); }
                catch (Exception error) { BeginInvoke((Action)(() => { busy = false; install.Enabled = run.Enabled = true; status.Text = "Instalação interrompida."; MessageBox.Show(error.Message, "Dradanor", MessageBoxButtons.OK, MessageBoxIcon.Error); })); }
            });
            // The apartment state has to be set before Start, because it cannot be changed once
            // the thread is running.
            t.SetApartmentState(ApartmentState.STA); t.Start();
        }
    }
}
