using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The licence key, dry run and install jobs, run against the stand-ins in stubs/.
public class StandInTests
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    private static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static Process Mono(string exe, string args, bool readOutput)
    {
        // The exe path is quoted so folders with spaces work, and stdout is piped only when the
        // caller reads it.
        return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = readOutput });
    }

    // The vendor's website stand-in on a free port, serving a folder until disposed.
    private sealed class Site : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public Site(string folder)
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Mono("VendorSite.exe", port + " \"" + folder + "\"", true);
            // Waiting for this line keeps the test from connecting before the listener has
            // started.
            process.StandardOutput.ReadLine(); // it says "Serving ..." once it listens
        }

        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    private static string Files(params string[] names)
    {
        string folder = SetupTests.NewFolder();
        Directory.CreateDirectory(folder);
        foreach (string name in names) File.WriteAllText(Path.Combine(folder, name), "not the pinned " + name);
        return folder;
    }

    [Fact]
    public void LicenseKeyIsRefusedAndNotKept()
    {
        using (Site site = new Site(Files("app")))
        {
            Setup setup = new Setup(SetupTests.NewFolder(), site.Url, "Full");
            Assert.Contains("does not look like", setup.CheckLicenseKey("AW2-abc"));
            // The first key fails the format check, while this one has the expected form and goes
            // to the site, which answers any key with 401.
            Assert.Contains("not valid", setup.CheckLicenseKey("AW1.abc.def"));
            Assert.Equal("", setup.LicenseKey);
        }
        // A port just found free has no listener, so the check gets no HTTP answer and reports
        // answer 0.
        Setup offline = new Setup(SetupTests.NewFolder(), "http://127.0.0.1:" + FreePort(), "Full");
        Assert.Contains("could not be reached (answer 0)", offline.CheckLicenseKey("AW1.abc.def"));
    }

    [Fact]
    public void DryRunLogsEveryDownloadWithItsAnswer()
    {
        string log = Path.Combine(Files(), "dry-run.txt");
        string[] lines;
        using (Site site = new Site(Files("app", "lu-adapter")))
        using (Process run = Mono("AcuteWindowSetup.exe", "--dry-run --yes --edition lite --site " + site.Url + " --install-dir \"" + SetupTests.NewFolder() + "\" --log \"" + log + "\"", false))
        {
            run.WaitForExit();
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("for Lite)", File.ReadAllText(log));
            lines = File.ReadAllLines(log).Where(l => l.StartsWith("   [")).ToArray();
            Assert.Contains("   [ok ] " + site.Url + "/api/download.php?file=app (free demo)", lines);
            Assert.Contains("   [ok ] " + site.Url + "/api/download.php?file=lu-adapter (free demo)", lines);
            Assert.Contains("   [404] " + site.Url + "/download/lu/lu-base-q4_0.gguf", lines);
            // Lines for other hosts are expected to show answer 0 with https addresses.
            lines = lines.Where(l => !l.Contains(site.Url)).ToArray();
        }
        Assert.NotEmpty(lines);
        Assert.All(lines, l => Assert.StartsWith("   [0] https://", l));
    }

    [Fact]
    public void InstallRunsWingetThenStopsOnTheAppChecksum()
    {
        string folder = SetupTests.NewFolder();
        string path = Environment.GetEnvironmentVariable("PATH");
        // The stubs folder goes first on PATH so the winget that Setup runs is found there; ':' is
        // the Unix separator, and finally restores PATH.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + path);
        try
        {
            using (Site site = new Site(Files("app")))
            {
                Setup setup = new Setup(folder, site.Url, "Lite");
                setup.FreeGb = 1000;
                Exception stopped = Assert.Throws<Exception>(() => setup.Install());
                // The served app file is not the pinned one, so Install is expected to stop on its
                // checksum after the winget installs.
                Assert.StartsWith("Checksum mismatch for acute-window-app.zip", stopped.Message);

                // A key the site refuses stops the licensed download at once, without retries.
                setup.LicenseKey = "AW1.abc.def";
                stopped = Assert.Throws<Exception>(() => setup.Install());
                Assert.StartsWith("The download was refused for this license key", stopped.Message);
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        string log = File.ReadAllText(Path.Combine(folder, "setup-log.txt"));
        foreach (string id in new[] { "Python.Python.3.12", "OpenJS.NodeJS.LTS", "UB-Mannheim.TesseractOCR", "ArtifexSoftware.GhostScript" })
            Assert.Contains("installing " + id, log);
        // No partial download files may remain after either failure.
        Assert.Empty(Directory.GetFiles(folder, "*.part", SearchOption.AllDirectories));
    }
}
