/*
 * Shows a dialog where the user picks an edition and an optional license key, alongside the disk,
 * memory and graphics figures reported by Setup. Setup.Install then runs on a background thread.
 * ShowPlan checks disk space for the chosen edition and enables or disables Install. Start
 * validates the key and launches the worker. Setup's OnStep, OnDetail and OnLog callbacks reach
 * the controls only through Ui, which marshals them onto the UI thread. Finish switches the dialog
 * to a done or error state, and the started, finished and installed flags decide what the buttons
 * do and whether closing asks first. In silent mode the window starts by itself and closes when
 * done.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// The friendly installer window: what Acute Window is, small or full, install, done.
internal class SetupWindow : Form
{
    private readonly Setup setup;
    private readonly bool autoStart;
    private readonly Label info, keyLabel, notes, status, detail;
    private readonly RadioButton full, lite;
    private readonly TextBox key, log;
    private readonly ProgressBar bar;
    private readonly Button primary, secondary;
    /// <summary>
    /// Holds the gigabytes needed for each edition, filled once in the constructor, so ShowPlan can
    /// look them up whenever the edition changes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> need = new System.Collections.Generic.Dictionary<string, int>();
    /// <summary>
    /// started becomes true only after the key is accepted, finished is set by Finish, and
    /// installed only on success.
    /// </summary>
    private bool started, finished, installed;
    /// <summary>
    /// Main reads this as the exit code after Application.Run returns.
    /// </summary>
    public int Result = 1;
    private readonly float scale = 1f;
    /// <summary>
    /// Order matters: OnStep finds a step by name prefix and uses its position for the bar. A step
    /// starting with "Models" is index 2, giving 100*3/8 = 37.
    /// </summary>
    private static readonly string[] StepNames = { "Programs", "Acute Window app", "Models", "Python environment", "llama.cpp", "Shortcut", "Uninstaller", "Done" };

    public SetupWindow(Setup s, bool autoStart)
    {
        setup = s;
        this.autoStart = autoStart;
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.None;
        // Scale comes from the horizontal DPI and is applied only through S, because AutoScaleMode
        // is None. At 144 DPI the scale is 1.5.
        using (Graphics g = CreateGraphics()) { scale = g.DpiX / 96f; }
        Text = "Acute Window Setup";
        ClientSize = new Size(S(644), S(654));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;
        // If the icon cannot be extracted the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        PictureBox mark = Add(new PictureBox { Left = 22, Top = 12, Width = 56, Height = 56, SizeMode = PictureBoxSizeMode.Zoom });
        // Any failure to load the embedded image is swallowed and leaves the picture box empty.
        try { mark.Image = Image.FromStream(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("acute-window-mark.png")); } catch { }
        Add(new Label { Text = "Acute Window", Font = new Font("Segoe UI Semibold", 16f), Left = 86, Top = 16, Width = 540, Height = 32 });
        Add(new Label { Text = "by Vendor Group", ForeColor = Color.DimGray, Left = 88, Top = 48, Width = 540, Height = 20 });
        info = Add(new Label { Left = 24, Top = 82, Width = 600, Height = 76 });
        // If the edition is neither "Full" nor "Lite" (for example ""), neither button starts
        // checked, and Chosen then falls back to "Full".
        full = Add(new RadioButton { Left = 24, Top = 160, Width = 600, Height = 22, Checked = setup.Edition == "Full", Text = "Full: everything, including Lu's readings and AI-drafted reports. Needs 16 GB of memory." });
        lite = Add(new RadioButton { Left = 24, Top = 184, Width = 600, Height = 22, Checked = setup.Edition == "Lite", Text = "Lite: for computers with 8 GB of memory. Everything except Lu (about 1 GB to download)." });
        keyLabel = Add(new Label { Text = "License key  (leave blank to install the free demo with fictional patients)", Left = 24, Top = 216, Width = 600, Height = 20 });
        key = Add(new TextBox { Left = 24, Top = 238, Width = 596, Height = 26, Text = setup.LicenseKey });
        notes = Add(new Label { Left = 24, Top = 272, Width = 600, Height = 128, ForeColor = Color.DimGray });
        status = Add(new Label { Left = 24, Top = 404, Width = 600, Height = 24, Font = new Font("Segoe UI Semibold", 12f) });
        detail = Add(new Label { Left = 24, Top = 430, Width = 600, Height = 36, ForeColor = Color.DimGray, AutoEllipsis = true });
        bar = Add(new ProgressBar { Left = 24, Top = 470, Width = 596, Height = 18, Minimum = 0, Maximum = 100, Visible = false });
        log = Add(new TextBox { Left = 24, Top = 496, Width = 596, Height = 92, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(246, 247, 250), Visible = false });
        primary = Add(new Button { Text = "Install", Left = 356, Top = 608, Width = 152, Height = 32 });
        secondary = Add(new Button { Text = "Cancel", Left = 516, Top = 608, Width = 104, Height = 32 });
        AcceptButton = primary;

        need["Full"] = setup.NeedGb("Full");
        need["Lite"] = setup.NeedGb("Lite");
        full.CheckedChanged += (a, b) => ShowPlan();
        lite.CheckedChanged += (a, b) => ShowPlan();
        // ShowPlan runs before the form is shown, so primary.Enabled already reflects the disk
        // check when the Shown handler tests it.
        ShowPlan();
        ResumeLayout(false);

        // These handlers are invoked from the worker thread, so every control update goes through
        // Ui.
        setup.OnStep = name => Ui(() =>
        {
            status.ForeColor = Color.Black;
            status.Text = name;
            detail.Text = "";
            // Every matching prefix updates the bar, and the step named "Done" reaches 100 because
            // 100*8/8 = 100.
            for (int i = 0; i < StepNames.Length; i++)
                if (name.StartsWith(StepNames[i]))
                    bar.Value = Math.Min(100, 100 * (i + 1) / StepNames.Length);
        });
        setup.OnDetail = text => Ui(() => { detail.Text = text; });
        setup.OnLog = line => Ui(() => { log.AppendText(line + "\r\n"); });
        primary.Click += (a, b) =>
        {
            if (installed) { OpenApp(); Close(); }
            else Start();
        };
        secondary.Click += (a, b) => Close();
        FormClosing += AskBeforeClosing;
        // In silent mode, a failed disk check closes the window right away, leaving Result at 1.
        Shown += (a, b) => { if (autoStart && primary.Enabled) Start(); else if (autoStart) Close(); };
    }

    /// <summary>
    /// Rounds a design-time pixel value to the current DPI; 24 at scale 1.25 becomes 30.
    /// </summary>
    private int S(int pixels) { return (int)Math.Round(pixels * scale); }

    private T Add<T>(T control) where T : Control
    {
        // Controls are declared in 96-DPI coordinates, and Add rescales them all in one place.
        control.Bounds = new Rectangle(S(control.Left), S(control.Top), S(control.Width), S(control.Height));
        Controls.Add(control);
        return control;
    }

    private void Ui(Action a)
    {
        // BeginInvoke queues the action without waiting, so the worker is never blocked by the UI.
        // Actions sent before the handle exists or after disposal are dropped, and the exception
        // from a handle destroyed between the check and the call is ignored.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    private string Chosen { get { return lite.Checked ? "Lite" : "Full"; } }

    private void ShowPlan()
    {
        string edition = Chosen;
        int n = need[edition];
        // The memory hint switches at 12 GB: an 8 GB machine is told Lite is recommended.
        string note = setup.RamGb < 12 ? "(Lite is recommended for this computer)" : "(16 GB recommended for Full)";
        string gpuNote = setup.UseCuda ? setup.Gpu : (edition == "Full" ? "no NVIDIA card found; Lu runs on the processor, more slowly" : "no NVIDIA card found");
        info.Text = "Install folder:  " + setup.InstallDir + "\r\n"
            + "Free disk:  " + setup.FreeGb + " GB  (" + n + " GB needed for what is not installed yet)\r\n"
            + "Memory:  " + setup.RamGb + " GB  " + note + "\r\n"
            + "Graphics:  " + gpuNote;
        notes.Text = edition == "Full"
            ? "A first install downloads about 11 GB from each component's official source and usually takes 5 to 10 minutes, depending on your internet speed; an update takes a few minutes. "
              + "You can add a license key later on the app's Subscription page.\r\n"
              + "Lu is built on Google's Gemma and is provided under the Gemma Terms of Use, including its Prohibited Use Policy (ai.google.dev/gemma/terms). "
              + "Installing Lu means you agree to those terms."
            : "A first install downloads about 1 GB and takes about 10 minutes. Lite keeps the live transcript, the patient's own words, the safety screen, delivery measures, scoring and reports; it leaves out Lu's readings and AI-drafted report text. "
              + "You can switch to Full later by running setup again. You can add a license key later on the app's Subscription page.";
        // Install is disabled while free space is below the need for the chosen edition; switching
        // edition reruns this check.
        if (setup.FreeGb < n)
        {
            status.ForeColor = Color.Firebrick;
            status.Text = "Not enough free disk space";
            detail.Text = "About " + n + " GB is needed and " + setup.FreeGb + " GB is free. Empty the Recycle Bin or run Disk Cleanup" + (edition == "Full" ? ", or choose Lite" : "") + ", then try again.";
            primary.Enabled = false;
        }
        else
        {
            status.Text = "";
            detail.Text = "";
            primary.Enabled = true;
        }
    }

    private void Start()
    {
        // All whitespace is removed, so a key pasted as "AB CD" is checked as "ABCD". An empty
        // result skips the check and installs the demo.
        String entered = System.Text.RegularExpressions.Regex.Replace(key.Text, @"\s", "");
        if (entered.Length > 0)
        {
            Cursor = Cursors.WaitCursor;
            // The key check runs synchronously on the UI thread, and the wait cursor covers that
            // pause.
            string problem = setup.CheckLicenseKey(entered);
            Cursor = Cursors.Default;
            if (problem != null)
            {
                status.ForeColor = Color.Firebrick;
                status.Text = "That license key was not accepted";
                detail.Text = problem + "  Leave the box blank to install the free demo.";
                return;
            }
        }
        started = true;
        setup.LicenseKey = entered;
        setup.Edition = Chosen;
        // Choices are locked for the run. The secondary button stays active as Stop, and its Close
        // goes through AskBeforeClosing.
        foreach (Control c in new Control[] { key, keyLabel, notes, info, full, lite }) c.Enabled = false;
        primary.Visible = false;
        secondary.Text = "Stop";
        bar.Visible = true;
        log.Visible = true;
        status.ForeColor = Color.Black;
        status.Text = "Starting...";
        detail.Text = "";
        Thread worker = new Thread(delegate ()
        {
            // Both outcomes go through Ui, so Finish runs on the UI thread. An
            // OperationCanceledException ends the thread without calling Finish, so Result stays
            // 1.
            try { setup.Install(); Ui(() => Finish(null)); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                String why = ex.Message;
                Ui(() => Finish(why));
            }
        });
        // As a background thread it does not keep the process alive once the window closes. It
        // runs in a single-threaded apartment.
        worker.IsBackground = true;
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    private void Finish(string error)
    {
        finished = true;
        installed = error == null;
        Result = installed ? 0 : 1;
        if (installed)
        {
            bar.Value = 100;
            status.ForeColor = Color.SeaGreen;
            status.Text = "Acute Window is installed";
            detail.Text = "Open it now, or later from the Acute Window icon on your desktop. To remove it: Settings > Apps > Installed apps.";
            primary.Text = "Open Acute Window";
            primary.Enabled = true;
            primary.Visible = true;
            secondary.Text = "Close";
        }
        else
        {
            status.ForeColor = Color.Firebrick;
            status.Text = "The installation stopped";
            detail.Text = error + "  Start setup again (finished downloads are kept), or call " + Pins.Phone + ".";
            log.AppendText("AW-ERROR: " + error + "\r\n");
            primary.Visible = false;
            secondary.Text = "Close";
        }
        secondary.Enabled = true;
        // In silent mode the window closes once it reaches a final state; finished is already
        // true, so no prompt appears.
        if (autoStart) Close();
    }

    private void OpenApp()
    {
        try
        {
            // The executable is resolved against the install folder; a failure to launch is
            // ignored and the window still closes.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(setup.InstallDir, @"app\AcuteWindow.exe")) { WorkingDirectory = setup.InstallDir, UseShellExecute = true });
        }
        catch { }
    }

    private void AskBeforeClosing(object sender, FormClosingEventArgs e)
    {
        // The prompt appears only while an install is running: not before Start and not after
        // Finish.
        if (!started || finished) return;
        if (MessageBox.Show(this, "Stop the installation? Finished downloads are kept, so starting setup again continues where it stopped.", "Acute Window Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // Stop is called only after the user confirms, and the close then goes ahead.
        setup.Stop();
    }
}
