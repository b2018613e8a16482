/*
 * Reads command-line switches for the install folder, download site, edition, log copy, dry run
 * and silent mode, then builds a Setup from them. A dry run sends Setup's log lines into a buffer
 * and shows them in one message box unless silent. Otherwise the program runs SetupWindow and uses
 * its Result as the exit code. Any exception in either path becomes a warning box and exit code 1.
 * COM declarations for the shell link object follow.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class AcuteWindowSetup
{
    [STAThread]
    private static int Main(string[] args)
    {
        string site = "https://vendor-site.example";
        string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcuteWindow");
        string edition = "";
        string logCopy = null;
        bool dryRun = false, silent = false;
        // Switches match case-insensitively because arg is lowercased, but values taken from rest
        // keep their case. A switch that takes a value skips the next argument with i++. Given as
        // the last argument, it receives "" because rest is empty there.
        for (int i = 0; i < args.Length; i++)
        {
            String arg = args[i].ToLowerInvariant();
            String rest = (i + 1 < args.Length) ? args[i + 1] : "";
            // For --edition the value is normalized to an initial capital, so "lite" or "LITE"
            // becomes "Lite", which the window's radio buttons compare against.
            if (arg == "--dry-run") dryRun = true;
            else if (arg == "--yes") silent = true;
            else if (arg == "--site") { site = rest; i++; }
            else if (arg == "--install-dir") { installDir = rest; i++; }
            else if (arg == "--log") { logCopy = rest; i++; }
            else if (arg == "--edition") { edition = rest.Length > 0 ? char.ToUpperInvariant(rest[0]) + rest.Substring(1).ToLowerInvariant() : ""; i++; }
        }

        // Set before Setup is constructed, so web requests made later in this process use TLS 1.2.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Both calls come before any window is created; SetCompatibleTextRenderingDefault throws
        // if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Construction is inside the try, so a constructor failure reaches the warning box
            // instead of ending the process unhandled.
            Setup setup = new Setup(installDir, site, edition);
            setup.LogCopy = logCopy;

            if (dryRun)
            {
                StringBuilder lines = new StringBuilder();
                // The dry run replaces OnLog with a buffer; the window path installs its own
                // handlers in SetupWindow's constructor.
                setup.OnLog = line => lines.AppendLine(line);
                bool ok = setup.DryRun();
                if (!silent) MessageBox.Show(lines.ToString(), "Acute Window Setup: dry run", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Exit code 0 means the dry run reported success, and 1 means it did not.
                return ok ? 0 : 1;
            }

            SetupWindow window = new SetupWindow(setup, silent);
            Application.Run(window);
            // Result stays 1 unless SetupWindow.Finish records a successful install.
            return window.Result;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Acute Window Setup could not start: " + ex.Message + "\n\nRun AcuteWindowSetup.exe again, or call " + Pins.Phone + ".", "Acute Window Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}

// The Windows shell link (shortcut) interface.
[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellLinkW
{
    /// <summary>
    /// COM calls these methods by slot position, so their order must match the native interface
    /// exactly. Reordering or removing one would call the wrong native method.
    /// </summary>
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr data, int flags);
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short key);
    void SetHotkey(short key);
    void GetShowCmd(out int show);
    void SetShowCmd(int show);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
    void Resolve(IntPtr window, int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

// The shell's ShellLink class, created through COM and used through IShellLinkW.
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
