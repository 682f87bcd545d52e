using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelnoLor
{
    /// <summary>
    /// The launcher's window and start: hosts the setup check embedded, hands it the config it
    /// loaded, and drives Discord Rich Presence from the running game.
    /// </summary>
    internal class Launcher : Form
    {
        private readonly MainForm check = new MainForm(true);
        private Presence presence;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
        }

        public Launcher()
        {
            Text = "WELSAVEX";
            Icon = check.Icon;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterScreen;
            var wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new System.Drawing.Size(check.ClientSize.Width, Math.Min(check.ClientSize.Height, wa.Height * 9 / 10));
            check.Dock = DockStyle.Fill;
            check.ChecksDone += ShowState;
            Controls.Add(check);
            check.Show();
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var cfg = await Task.Run(() => Config.Load());
            check.Start(cfg);
            presence = new Presence(() => cfg);
            presence.Changed += delegate { BeginInvoke(new Action(ShowState)); };   // raised on the poller thread
            presence.Start();
        }

        private void ShowState()
        {
            Text = "WELSAVEX  ·  " + check.ReadyCount + " of " + check.TotalCount + " ready  ·  " + check.BlockerCount + " to sort"
                + (presence != null ? "  ·  Discord: " + presence.Now : "");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (presence != null) presence.Stop();   // clears the card
            base.OnFormClosing(e);
        }
    }
}
