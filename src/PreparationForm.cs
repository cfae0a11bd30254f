using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace JALVILOR.BBTClient.ProtectedBootstrap
{
    /// <summary>
    /// A small window that shows the current Prepare status over a marquee bar. Once shown it runs
    /// Prepare, and Launch unless noLaunch, on a worker thread, keeps any exception in Failure, and
    /// closes itself in every case, so no test mode waits for a person.
    /// </summary>
    internal sealed class PreparationForm : Form
    {
        internal Exception Failure;
        private readonly RuntimeManager _runtime;
        private readonly bool _noLaunch;
        // Stored for the --ui-test mode; Main already folds it into noLaunch, and nothing else in
        // the window differs for it.
        private readonly bool _uiTest;
        private readonly L10n _l10n = L10n.Current();
        private readonly Label _status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

        internal PreparationForm(RuntimeManager runtime, bool noLaunch, bool uiTest)
        {
            _runtime = runtime; _noLaunch = noLaunch; _uiTest = uiTest;
            Text = _l10n.Title; ClientSize = new Size(380, 80); Padding = new Padding(12);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_status);
            Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee, Height = 18 });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new Thread(Work) { IsBackground = true }.Start();
        }

        private void Work()
        {
            try
            {
                // Each status key is shown through the UI thread, in the order Prepare reports it.
                _runtime.Prepare(s => BeginInvoke((Action)(() => _status.Text = _l10n.Status(s))));
                if (!_noLaunch) _runtime.Launch();
            }
            catch (Exception ex) { Failure = ex; }
            BeginInvoke((Action)Close);
        }
    }
}
