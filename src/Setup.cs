/*
 * Installs the app and everything it needs in a fixed order, driven by Install: package-manager
 * programs, the app zip, speech models and voice files, a private Python environment, and on Full
 * a llama.cpp build with base model, adapter and a JSON launch configuration, then shortcuts and
 * an uninstall registry entry. The constructor probes the GPU, memory, free disk and any edition
 * recorded by an earlier run. NeedGb estimates space from what is already on disk, and DryRun
 * sends HEAD requests to the same URLs without installing anything. Every download goes through
 * Get, which resumes a .part file, retries, verifies SHA-256 where a hash is given, and only then
 * moves the file into place. Progress leaves through the OnStep, OnDetail and OnLog callbacks,
 * while Stop, called from another thread, sets Cancelled and kills the tracked child process under
 * the shared gate lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

// The graphical installer for Acute Window, in this order:
//   1. winget: Python 3.12, Node.js LTS, Tesseract OCR, Ghostscript
//   2. The Acute Window application package, from <site>/api/download.php
//      (sha256 verified; the license key, if typed, is sent with the request)
//   3. Models straight from Hugging Face, and Lu's voice
//   4. A private Python 3.12 environment for the local speech service
//      (FunASR without its dependencies on Full)
//   5. llama.cpp from GitHub, Lu's base model from
//      <site>/download/lu/lu-base-q4_0.gguf, the adapter, and the configuration
//      file for the local Lu engine (Full edition only)
//   6. Desktop and Start menu shortcuts and the Add/Remove Programs entry
class Setup
{
    /// <summary>
    /// Absolute after the constructor; Have, EditionFile, the setup log and every install path are
    /// resolved against it.
    /// </summary>
    public string InstallDir;
    /// <summary>
    /// Stored without a trailing slash, so the URL properties below can append "/api/..." or
    /// "/download/..." without producing a double slash.
    /// </summary>
    public string Site;
    public string Edition;            // "Full" or "Lite": as asked, else as installed before, else by memory
    public string LicenseKey = "";    // the license key, if one was typed
    public string LogCopy;            // also write the log here
    public string Gpu = "";           // nvidia-smi gpu.name + memory.total, if present
    /// <summary>
    /// Total physical memory, rounded to whole gigabytes; below 12 it makes Lite the default
    /// edition when none is asked for or recorded.
    /// </summary>
    public int RamGb;
    /// <summary>
    /// Free space on the drive holding InstallDir, in gigabytes to one decimal; Install compares it
    /// with NeedGb before writing anything.
    /// </summary>
    public double FreeGb;

    // Set by Stop, from another thread.
    public volatile bool Cancelled;
    /// <summary>
    /// The child process Run is waiting on, or null; it is read and written only under gate, so
    /// Stop sees either nothing or a process that has already started.
    /// </summary>
    private Process running;

    /// <summary>
    /// One lock for two jobs: it serializes log appends arriving from relay threads, and it guards
    /// the hand-off of running between Run and Stop.
    /// </summary>
    private readonly object gate = new object();

    /// <summary>
    /// The callbacks start as empty delegates, so every call site can invoke them without a null
    /// check when the host subscribes to nothing.
    /// </summary>
    public Action<string> OnStep = delegate { };
    public Action<string> OnDetail = delegate { };   // one-line current action
    public Action<string> OnLog = delegate { };      // every line

    public Setup(string installDir, string site, string edition)
    {
        // GetFullPath turns a relative folder into an absolute one, which CloseRunning needs when
        // it matches process paths against it.
        InstallDir = Path.GetFullPath(installDir);
        Site = site.TrimEnd('/');

        // nvidia-smi, where present, says which card.
        try
        {
            string q;
            // Only a zero exit counts, and only the first non-blank line is kept. When nvidia-smi
            // is absent, Process.Start throws and the catch leaves Gpu empty, so UseCuda stays
            // false.
            if (Capture("nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader", out q) == 0)
                foreach (string line in q.Split('\n')) if (line.Trim().Length > 0) { Gpu = line.Trim(); break; }
        }
        catch { }

        // Bytes to gigabytes, rounded to the nearest whole number: for example 17,032,000,000
        // bytes is about 15.86 and becomes 16.
        RamGb = (int)Math.Round(new ComputerInfo().TotalPhysicalMemory / (1024.0 * 1024 * 1024));
        // GetPathRoot gives the drive of the install folder, so the figure applies even before
        // that folder exists.
        FreeGb = Math.Round(new DriveInfo(Path.GetPathRoot(InstallDir)).AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);

        Edition = edition;
        // Resolution order: the edition passed in, then edition.txt from an earlier install, then
        // a choice based on memory.
        if (string.IsNullOrEmpty(Edition))
        {
            // running setup again keeps the edition it has
            try { if (File.Exists(EditionFile)) Edition = File.ReadAllText(EditionFile).Trim(); } catch { }
            // For example, 8 GB of memory gives Lite, while 12 GB or more gives Full.
            if (string.IsNullOrEmpty(Edition)) Edition = RamGb < 12 ? "Lite" : "Full";
        }
        // Any other text, whether passed in or read from edition.txt, falls back to Full, so later
        // code only ever sees the two known values.
        if (Edition != "Full" && Edition != "Lite") Edition = "Full";
    }

    /// <summary>
    /// A non-empty nvidia-smi answer is the only test; it picks the CUDA llama.cpp files, a larger
    /// NeedGb and the GPU layer count in lu-config.json.
    /// </summary>
    public bool UseCuda { get { return Gpu.Length > 0; } }
    /// <summary>
    /// Install writes this file once the edition-specific steps are done; the constructor reads it
    /// back on the next run.
    /// </summary>
    private string EditionFile { get { return Path.Combine(InstallDir, "edition.txt"); } }

    // The app package; the license key, where one is set, travels with the request.
    public string AppPackage { get { return Site + "/api/download.php?file=app"; } }

    // Lu's adapter needs the license key as well.
    private string AdapterUrl { get { return Site + "/api/download.php?file=lu-adapter"; } }

    private string BaseUrl { get { return Site + "/download/lu/lu-base-q4_0.gguf"; } }
    /// <summary>
    /// Each entry is a file name followed by its expected SHA-256, as DryRun and Install use it.
    /// </summary>
    private string[][] LlamaFiles { get { return UseCuda ? Pins.LlamaCuda : Pins.LlamaCpu; } }

    /// <summary>
    /// Returns null when the key is accepted, otherwise a message ready to show. The key is placed
    /// in LicenseKey only for the HEAD request, then the previous value goes back, so checking a
    /// key does not keep it.
    /// </summary>
    public string CheckLicenseKey(string key)
    {
        // The key must be "AW1." followed by two dot-separated runs of letters, digits, "_" or
        // "-": "AW1.abc.def" passes, while "AW1.abc" or a key with spaces fails before any network
        // call is made.
        if (!Regex.IsMatch(key, "^AW1\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+$"))
            return "That does not look like an Acute Window license key (it starts with AW1.).";
        string saved = LicenseKey; LicenseKey = key;
        // Status returns 0 when no HTTP answer came at all; that falls to the default message as
        // "answer 0".
        int status = Status(AppPackage, true);
        LicenseKey = saved;
        switch (status)
        {
            case 200:
                return null;
            case 401:
                return "This license key is not valid. Copy it again from the page shown after payment, or from the email.";
            case 403:
                return "This license key no longer allows downloads (the subscription is not active, or the tester key expired).";
            case 429:
                return "Too many attempts from this connection. Wait a while and run the installer again.";
            case 503:
                return "The license could not be checked just now. Try again in a few minutes.";
            default:
                return "The BelsaVia website could not be reached (answer " + status + "). Check the internet connection.";
        }
    }

    // The current step, replacing what is there (this is "what the installer is
    // doing now", not a log of what it has done).
    private void Step(string text)
    {
        // The blank line and the "== " prefix set each step apart in the log files; the indented
        // Note lines follow beneath it.
        Log("");
        Log("== " + text);
        OnStep(text);
    }

    // Below the current step: downloads, packages, per-item checks.
    private void Note(string text)
    {
        Log("   " + text);
        OnDetail(text);
    }

    private void Log(string line)
    {
        OnLog(line);
        // Also to the requested copy and to setup-log.txt in the install
        // folder; output relayed from running programs arrives on other threads.
        string[] logs = new string[] { LogCopy, Directory.Exists(InstallDir) ? Path.Combine(InstallDir, "setup-log.txt") : null };
        foreach (string path in logs)
        {
            if (path == null) continue;
            try
            {
                // Relay lines from Run arrive on other threads; the lock keeps two appends from
                // opening the same file at once. Any write failure is swallowed so logging never
                // stops the installer.
                lock (gate)
                {
                    File.AppendAllText(path, line + "\r\n");
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Called before and after child programs and on every download chunk; the exception unwinds
    /// Install back to the host.
    /// </summary>
    private void Check() { if (Cancelled) throw new OperationCanceledException(); }

    // Runs a program and hands back its output (discarded by callers that only
    // need the exit code).
    private static int Capture(string file, string args, out string output)
    {
        // Capture is static and never published in running, so Stop cannot kill it; the 30-second
        // limit is what bounds it.
        ProcessStartInfo start = new ProcessStartInfo(file, args);
        start.UseShellExecute = false; start.CreateNoWindow = true;
        start.RedirectStandardOutput = true; start.RedirectStandardError = true;
        using (Process process = Process.Start(start))
        {
            // stdout and stderr are drained on separate tasks, so neither a full pipe nor a program
            // that never closes its output keeps the wait below from timing out.
            Task<string> e = process.StandardError.ReadToEndAsync();
            Task<string> o = process.StandardOutput.ReadToEndAsync();
            output = "";
            // On timeout the program is killed and -1 is returned with empty output; every caller
            // tests for 0, so a hung probe counts as "not present".
            if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } return -1; }
            output = o.Result;
            // The stderr text is only drained, never returned; the short wait lets the read task
            // finish.
            e.Wait(1000);
            return process.ExitCode;
        }
    }

    // Runs a program, relaying its output to the log window, and returns its
    // exit code.  Arguments are passed to Windows intact - no shell underneath.
    private int Run(string file, string args)
    {
        // Checking first means nothing new starts once Stop has been called.
        Check();
        ProcessStartInfo start = new ProcessStartInfo(file, args);
        start.UseShellExecute = false; start.CreateNoWindow = true;
        start.RedirectStandardOutput = true; start.RedirectStandardError = true;
        using (Process process = new Process())
        {
            process.StartInfo = start;
            // DataReceived handlers run on thread-pool threads; each non-blank line becomes a
            // Note, which is why Log locks.
            DataReceivedEventHandler relay = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null && e.Data.Trim().Length > 0) Note(e.Data.Trim());
            };
            process.OutputDataReceived += relay;
            process.ErrorDataReceived += relay;
            // Starting and publishing under the same lock means Stop either finds no process or
            // finds one with a valid Id to kill.
            lock (gate) { process.Start(); running = process; }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // There is no timeout here: a long winget or pip run ends on its own or through Stop's
            // taskkill.
            process.WaitForExit();
            lock (gate) { running = null; }
            // A process killed by Stop surfaces as OperationCanceledException instead of as a
            // nonzero exit code reported as a failure.
            Check();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Turns a nonzero exit code into an exception carrying the step name, for example "Updating
    /// pip failed (exit code 1)...".
    /// </summary>
    private void Checked(string what, int code)
    {
        if (code != 0)
            throw new Exception(what + " failed (exit code " + code + "). Check the internet connection and run the installer again.");
    }

    // The hosting window's Cancel button ends here: whatever program is
    // running now is taken down with its process tree, and downloads stop at
    // their next check.
    public void Stop()
    {
        // Set before touching the process, so the download loops and Run's next Check stop even
        // when no child is running.
        Cancelled = true;
        lock (gate)
        {
            // The local copy shadows the field and is taken inside the lock, so Run cannot clear
            // it while the kill is prepared.
            Process running = this.running;
            if (running == null) return;
            try
            {
                if (running.HasExited) return;
                // taskkill with /T also ends the child processes that winget or pip start, and /F
                // forces it; the process is started and then released without waiting.
                ProcessStartInfo kill = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + running.Id + " /T /F");
                kill.UseShellExecute = false;
                kill.CreateNoWindow = true;
                using (Process.Start(kill)) { }
            }
            catch { }
        }
    }

    /// <summary>
    /// True only when the py launcher runs Python 3.12 with exit code 0 and prints exactly "1"; a
    /// missing launcher throws and yields false.
    /// </summary>
    public bool Python312()
    {
        try
        {
            string found;
            return Capture("py", "-3.12 -c \"print(1)\"", out found) == 0 && found.Trim() == "1";
        }
        catch { return false; }
    }

    // winget adds to PATH for the next shell, not this one: rebuild from both
    // registry hives so the checks and the virtualenv below find what was
    // just installed.
    private static void RefreshPath()
    {
        // Replaces this process's Path with the Machine value, then ";", then the User value, so
        // tools installed moments ago become findable by FindOnPath and by py.
        Environment.SetEnvironmentVariable("Path",
            (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? "")
            + ";" + (Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? ""));
    }

    private static string FindOnPath(string exe)
    {
        // Entries are trimmed and empty ones skipped; the first folder holding the exe wins, and
        // entries that make Path.Combine throw are ignored.
        foreach (string dir in (Environment.GetEnvironmentVariable("Path") ?? "").Split(';'))
        {
            try { if (dir.Trim().Length > 0 && File.Exists(Path.Combine(dir.Trim(), exe))) return Path.Combine(dir.Trim(), exe); }
            catch { }
        }
        return null;
    }

    private static string FirstExisting(params string[] paths)
    {
        // Null entries are skipped; the first path that exists is returned, otherwise null.
        foreach (string p in paths) if (p != null && File.Exists(p)) return p;
        return null;
    }

    private static string ProgramFiles { get { return Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files"; } }
    private static string ProgramFilesX86 { get { return Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)"; } }
    private static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

    private static bool HaveTesseract()
    {
        // PATH first, then the usual machine-wide and per-user install folders.
        return FindOnPath("tesseract.exe") != null ||
            FirstExisting(
                ProgramFiles + @"\Tesseract-OCR\tesseract.exe",
                ProgramFilesX86 + @"\Tesseract-OCR\tesseract.exe",
                LocalAppData + @"\Programs\Tesseract-OCR\tesseract.exe",
                LocalAppData + @"\Tesseract-OCR\tesseract.exe") != null;
    }

    private static bool HaveGhostscript()
    {
        if (FindOnPath("gswin64c.exe") != null || FindOnPath("gswin32c.exe") != null) return true;
        // Each pair is a root folder and the console exe expected at <root>\<version>\bin\<exe>,
        // since Ghostscript installs into a version-named subfolder.
        foreach (string[] roots in new string[][] {
            new string[] { ProgramFiles + @"\gs", "gswin64c.exe" },
            new string[] { ProgramFilesX86 + @"\gs", "gswin32c.exe" },
            new string[] { LocalAppData + @"\Programs\gs", "gswin64c.exe" } })
        {
            try
            {
                // A missing root or an unreadable folder only moves on to the next root.
                if (!Directory.Exists(roots[0])) continue;
                foreach (string version in Directory.GetDirectories(roots[0]))
                    if (File.Exists(Path.Combine(version, @"bin\" + roots[1]))) return true;
            }
            catch { }
        }
        return false;
    }

    // Packages go through the Windows Package Manager.  User scope first: it
    // never needs an administrative prompt; machine scope if that fails.
    private class Program
    {
        /// <summary>
        /// Package identifier passed to winget --id with --exact.
        /// </summary>
        public string Id;
        public string Use;       // what you cannot do without it
        /// <summary>
        /// Decides the outcome when installing fails: Install throws for a required program and
        /// only logs a warning for an optional one.
        /// </summary>
        public bool Required;
        /// <summary>
        /// Probe run before installing, to skip the program, and again afterwards, to accept an
        /// install whose exit code was not zero.
        /// </summary>
        public Func<bool> Present;
    }

    private Program[] Programs()
    {
        // The order is the install order: the two required runtimes first, then the OCR and PDF
        // tools.
        return new Program[] {
            new Program { Id = "Python.Python.3.12", Use = "local speech service", Required = true, Present = Python312 },
            new Program { Id = "OpenJS.NodeJS.LTS", Use = "the app", Required = true, Present = delegate { return FindOnPath("node.exe") != null; } },
            new Program { Id = "UB-Mannheim.TesseractOCR", Use = "reading scanned records", Required = false, Present = HaveTesseract },
            new Program { Id = "ArtifexSoftware.GhostScript", Use = "reading PDF records", Required = false, Present = HaveGhostscript },
        };
    }

    // Downloads a file and checks it before it is used.  "licensed" is true
    // for the files that need the key, and then the key travels with every
    // request.
    private void Get(string url, string target, string sha, bool licensed)
    {
        // Get: an existing target with a matching hash is kept; otherwise the file downloads into
        // target.part with up to five resuming attempts, is verified, and only then replaces
        // target.
        Check();
        string name = Path.GetFileName(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));

        // Files without a hash are never trusted as they stand, so they are downloaded again on
        // every run.
        if (sha != null && File.Exists(target))
        {
            OnDetail("Checking " + name + "...");
            if (Hash(target) == sha) { Note("already have " + name); return; }
        }

        Note("downloading " + name);
        // Downloading to .part keeps a half-finished file from ever passing as the target, and it
        // is where Fetch resumes from.
        string part = target + ".part";
        for (int attempt = 1; ; attempt++)
        {
            try { Fetch(url, part, name, licensed); break; }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // If the failure came from cancelling, this throws the cancellation instead of a
                // retry or download-failed message.
                Check(); // cancelling shows its own message
                WebException web = error as WebException;
                HttpWebResponse answer = web == null ? null : web.Response as HttpWebResponse;
                int code = (int)(answer == null ? 0 : answer.StatusCode);
                // A refused key will not improve on retry, so licensed 401 and 403 answers end the
                // install at once.
                if (licensed && (code == 401 || code == 403))
                    throw new Exception("The download was refused for this license key. Check that the subscription is active, or run setup again and leave the key blank to install the free demo. Finished downloads are kept.");
                // 416 means the range asked for does not fit the server's file, usually because
                // .part is at full length or longer; deleting it makes the next attempt start
                // fresh.
                if (code == 416) { try { File.Delete(part); } catch { } }
                if (attempt == 5)
                    throw new Exception("Download failed: " + url.Split('?')[0] + " (" + error.Message + "). Check the internet connection and run the installer again; finished downloads are kept.");
                Log("   " + error.Message + "; trying again");
                // Five attempts with five seconds between them; the .part file is left in place
                // for the next attempt to resume.
                Thread.Sleep(5000); // partial file is still there: the next attempt resumes
            }
        }

        if (sha != null)
        {
            OnDetail("Checking " + name + "...");
            // The hash is taken over the whole .part file; on a mismatch it is deleted, so the
            // next run downloads from zero rather than resuming bad bytes.
            if (Hash(part) != sha)
            {
                File.Delete(part);
                throw new Exception("Checksum mismatch for " + name + ". Run the installer again.");
            }
            Note("verified " + name);
        }
        // The old target is replaced only after the new file has passed its check.
        if (File.Exists(target)) File.Delete(target);
        File.Move(part, target);
    }

    private HttpWebRequest Request(string url, bool licensed, string method)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        // Every GET and HEAD carries this user agent, and 60 s and 120 s limits for connecting and
        // for each read; Status shortens the first to 20 s.
        request.UserAgent = "AcuteWindowSetup/3.0 (Windows)";
        request.Timeout = 60000;
        request.ReadWriteTimeout = 120000;
        // The header goes out only for licensed URLs and only when a key is set; with an empty key
        // the same URL is requested as the free demo.
        if (licensed && LicenseKey.Length > 0) request.Headers["X-License-Key"] = LicenseKey;
        return request;
    }

    private static void HttpsOnly(Uri where)
    {
        if (where.Scheme != Uri.UriSchemeHttps && where.Host != "127.0.0.1")
            throw new Exception("refused a download that was not over HTTPS: " + where.Host);
    }

    // One attempt at one file, resuming from whatever an earlier attempt left
    // behind.
    private void Fetch(string url, string part, string name, bool licensed)
    {
        // Whatever earlier attempts left in .part is the resume offset.
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        HttpWebRequest request = Request(url, licensed, "GET");
        // AddRange(n) asks for byte n to the end of the file.
        if (existing > 0) request.AddRange(existing);

        using (HttpWebResponse answer = (HttpWebResponse)request.GetResponse())
        {
            HttpsOnly(answer.ResponseUri);
            // Only 206 Partial Content means the range was honoured; any other success, such as a
            // full 200 reply, restarts at zero and FileMode.Create truncates .part.
            bool resuming = answer.StatusCode == HttpStatusCode.PartialContent;
            if (!resuming) existing = 0;
            // ContentLength is what remains, so the total adds the bytes already held: 300 MB kept
            // plus a 700 MB reply gives 1000 MB. An unknown length gives -1.
            long total = answer.ContentLength >= 0 ? answer.ContentLength + existing : -1;

            using (Stream stream = answer.GetResponseStream())
            using (FileStream file = new FileStream(part, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                byte[] buffer = new byte[1 << 20];
                long done = existing;
                int read;
                Stopwatch mark = Stopwatch.StartNew();
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checking on every 1 MB chunk lets Stop end a large download within one
                    // buffer.
                    Check();
                    file.Write(buffer, 0, read);
                    done += read;
                    // Progress goes to OnDetail at most about every 300 ms, and once more after
                    // the loop so the final count shows.
                    if (mark.ElapsedMilliseconds > 300) { mark.Restart(); Progress(name, done, total); }
                }
                Progress(name, done, total);
                // A stream that closes short of the announced total throws, and Get's retry
                // resumes from the bytes already written.
                if (total > 0 && done != total) throw new Exception("the download of " + name + " ended early");
            }
        }
    }

    private void Progress(string name, long done, long total)
    {
        // Integer percent on longs: 512 MB done of 2048 MB gives 25%; without a known total only
        // the byte count is shown.
        OnDetail(total > 0
            ? "Downloading " + name + ": " + Size(done) + " of " + Size(total) + " (" + (done * 100 / total) + "%)"
            : "Downloading " + name + ": " + Size(done));
    }

    private static string Size(long bytes)
    {
        // From 1 GiB upward the size shows two decimals in GB, below it whole MB: 1,610,612,736
        // bytes is "1.50 GB", and 52,428,800 bytes is "50 MB".
        return bytes >= 1L << 30 ? (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB" : (bytes / (1024.0 * 1024)).ToString("0") + " MB";
    }

    private static string Hash(string path)
    {
        // Lower-case hex with no dashes, the form it is compared with in Get.
        using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    // Extracts zip archives with ZipFile.OpenRead: entry paths are checked
    // against the destination (no ../ or absolute escapes).  Several archives
    // can share a folder.
    private static void Unzip(string zip, string folder)
    {
        // The trailing backslash keeps a sibling such as "...\app2" from passing the prefix test
        // for "...\app".
        string root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // GetFullPath collapses "..\" segments, and an absolute entry name replaces root
                // inside Path.Combine; either way the result then fails the StartsWith test below.
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', '\\')));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new Exception(Path.GetFileName(zip) + " contains an unsafe path.");
                // An entry with an empty Name is a folder entry and only creates the folder.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwriting lets several archives unpacked into one folder replace shared files
                // without failing.
                entry.ExtractToFile(target, true);
            }
        }
    }

    // What a URL answers a HEAD request, with the license key where asked,
    // without downloading anything; 0 when there was no answer.
    private int Status(string url, bool licensed)
    {
        try
        {
            HttpWebRequest request = Request(url, licensed, "HEAD");
            // A shorter limit than downloads use, since HEAD only waits for the status line.
            request.Timeout = 20000;
            using (HttpWebResponse answer = (HttpWebResponse)request.GetResponse())
                return (int)answer.StatusCode;
        }
        catch (WebException error)
        {
            // An HTTP error reply still carries its status code, e.g. 401 or 404; a failed
            // connection or timeout has no response and gives 0.
            HttpWebResponse answer = error.Response as HttpWebResponse;
            return (int)(answer == null ? 0 : answer.StatusCode);
        }
    }

    // One read-only pass over every download, with the license key applied
    // where needed, and a log of what answers.  Nothing installs, starts or
    // downloads in full.
    public bool DryRun()
    {
        // DryRun: unlicensed URLs pass on any 2xx or 3xx, while the two licensed probes must
        // answer exactly 200. Returns true only when every URL passes.
        Step("Checking that every download is reachable (nothing is installed)");
        // Every model and llama.cpp file is checked whatever the edition; the llama.cpp list
        // follows UseCuda.
        List<string> urls = new List<string>(); urls.Add(BaseUrl);
        foreach (string[] model in Pins.Models)
            foreach (string file in model[2].Split(','))
                urls.Add(Pins.HF + "/" + model[1] + "/resolve/main/" + file);
        foreach (string[] voice in Pins.VoiceFiles)
            urls.Add(Pins.VoiceRelease + "/" + voice[0]);
        foreach (string[] file in LlamaFiles)
            urls.Add(Pins.LlamaBase + "/" + file[0]);

        int failed = 0;
        foreach (string url in urls)
        {
            int answer = Status(url, false);
            bool ok = answer >= 200 && answer < 400;
            if (!ok) failed++;
            // "ok " is padded to three characters so it lines up with three-digit status codes in
            // the log.
            Log(string.Format("   [{0}] {1}", ok ? "ok " : answer.ToString(), url));
        }
        string[] probes = new string[] { AppPackage, AdapterUrl };
        foreach (string url in probes)
        {
            int answer = Status(url, true);
            bool ok = answer == 200;
            if (!ok) failed++;
            Log(string.Format("   [{0}] {1} {2}", ok ? "ok " : answer.ToString(), url, LicenseKey.Length > 0 ? "(with your license key)" : "(free demo)"));
        }
        Log(string.Format("   Graphics: {0}   Memory: {1} GB   Free disk: {2} GB (needs {3} for {4})",
            UseCuda ? Gpu : "no NVIDIA card", RamGb, FreeGb, NeedGb(Edition), Edition));
        Log(failed > 0 ? (failed + " download(s) not reachable yet.") : "All downloads reachable.");
        return failed == 0;
    }

    public int NeedGb(string edition)
    {
        // Adds gigabytes for each piece not yet on disk, plus fixed amounts, then rounds up. A
        // fresh Lite install with neither Node nor Python 3.12 present:
        // 1.0+0.5+0.4+0.4+0.3+0.3+0.4 = 3.3, returned as 4.
        double need = 1.0;
        if (!Have(@"models\whisper-small\model.bin")) need += 0.5;
        if (!Have(@"models\lu-voice\kokoro-v1.0.int8.onnx")) need += 0.4;
        if (edition == "Full")
        {
            if (!Have(@"models\lu\lu-base-q4_0.gguf")) need += 6.6;
            if (!Have(@"models\whisper\model.bin")) need += 1.6;
            if (!Have(@"models\emotion2vec\model.pt")) need += 1.9;
            if (!Have(@"runtime\speech")) need += 1.3;
            // Added on every Full run, whatever is on disk. A fresh Full install without CUDA but
            // with Node and Python present sums to 13.9 and returns 14.
            need += UseCuda ? 1.3 : 0.3;
        }
        else if (!Have(@"runtime\speech")) need += 0.4;
        need += 0.3;
        if (FindOnPath("node.exe") == null) need += 0.3;
        // Python312 starts a process, so every NeedGb call runs that probe.
        if (!Python312()) need += 0.4;
        return (int)Math.Ceiling(need);
    }

    private bool Have(string rel)
    {
        string path = Path.Combine(InstallDir, rel);
        // The relative path may name a file or a folder; either one counts as present.
        return File.Exists(path) || Directory.Exists(path);
    }

    public void Install()
    {
        // The space check comes before the install folder is created, so a refusal leaves nothing
        // behind.
        int enough = NeedGb(Edition);
        if (FreeGb < enough)
            throw new Exception("About " + enough + " GB of free disk space is needed for what is not installed yet; " + FreeGb + " GB is free on this drive. Free some space (for example empty the Recycle Bin or run Disk Cleanup) and run the installer again.");

        Directory.CreateDirectory(InstallDir);
        Log("Acute Window Setup 3.0 on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ": " + Edition + ", " + (LicenseKey.Length > 0 ? "license key" : "free demo") + ", " + (UseCuda ? Gpu : "no NVIDIA card"));
        string downloads = Path.Combine(InstallDir, "downloads");

        // Programs installed by an earlier run become visible to the Present probes.
        RefreshPath();

        Step("Programs (Windows Package Manager)");
        foreach (Program program in Programs())
        {
            if (program.Present()) { Note(program.Id + " already installed"); continue; }
            Note("installing " + program.Id);
            int status;
            // User scope first; a Win32Exception here means the winget executable could not be
            // started at all.
            try { status = Run("winget", "install --id " + program.Id + " --exact --silent --accept-package-agreements --accept-source-agreements --scope user"); }
            catch (Win32Exception) { throw new Exception("Windows Package Manager (winget) is required. Install 'App Installer' from the Microsoft Store, then run this again."); }
            // Exit codes listed in Pins.WingetAlreadyThere count as success; any other nonzero
            // code is retried without --scope.
            if (status != 0 && Array.IndexOf(Pins.WingetAlreadyThere, status) < 0)
                status = Run("winget", "install --id " + program.Id + " --exact --silent --accept-package-agreements --accept-source-agreements");
            RefreshPath();
            // A failure stands only if the last exit code is still bad and the probe, run again
            // after the PATH refresh, still finds nothing.
            if (status != 0 && Array.IndexOf(Pins.WingetAlreadyThere, status) < 0 && !program.Present())
            {
                if (program.Required)
                    throw new Exception("Installing " + program.Id + " failed (winget exit code " + status + "). Run AcuteWindowSetup.exe again; if it happens again, call (555) 010-0199.");
                // The Use text loses "reading ": "reading PDF records" becomes "importing PDF
                // records".
                Note("Warning: " + program.Id + " could not be installed (winget exit code " + status + "). Acute Window works without it; only importing " + program.Use.Replace("reading ", "") + " is unavailable until it is installed.");
            }
        }
        RefreshPath();

        Step("Acute Window app");
        // App processes still running from this folder would hold files open and make the delete
        // below fail.
        CloseRunning();
        Get(AppPackage, Path.Combine(downloads, "acute-window-app.zip"), Pins.AppSha, true);
        string app = Path.Combine(InstallDir, "app");
        // The app folder is removed and unpacked again on every run, so no files from an earlier
        // package remain; the zip in downloads is reused when its hash still matches.
        if (Directory.Exists(app)) Directory.Delete(app, true);
        Unzip(Path.Combine(downloads, "acute-window-app.zip"), app);
        string exe = Path.Combine(app, "AcuteWindow.exe");
        if (!File.Exists(exe))
            throw new Exception("The app package has no AcuteWindow.exe. Run setup again, or call (555) 010-0199.");

        Step("Models (Hugging Face, checked)");
        foreach (string[] model in Pins.Models)
        {
            // Lite takes only the model whose folder name is "whisper-small".
            if (Edition == "Lite" && model[0] != "whisper-small") continue;
            foreach (string file in model[2].Split(','))
                Get(Pins.HF + "/" + model[1] + "/resolve/main/" + file,
                    Path.Combine(InstallDir, @"models\" + model[0] + @"\" + file),
                    file == model[3] ? model[4] : null, false);
        }

        Step("Models: Lu's voice (Kokoro, checked)");
        foreach (string[] voice in Pins.VoiceFiles)
            Get(Pins.VoiceRelease + "/" + voice[0],
                Path.Combine(InstallDir, @"models\lu-voice\" + voice[0]), voice[1], false);

        Step("Python environment for the local speech service");
        string runtime = Path.Combine(InstallDir, @"runtime\speech");
        string python = Path.Combine(runtime, @"Scripts\python.exe");
        // The environment is created only when its python.exe is missing; the pip steps after it
        // run every time.
        if (!File.Exists(python)) Checked("Creating the Python 3.12 environment", Run("py", "-3.12 -m venv " + Quote(runtime)));
        Checked("Updating pip", Run(python, "-m pip install --upgrade pip --quiet"));
        // Quote(string[]) makes each package spec a separate quoted argument, so a spec keeps its
        // version characters intact.
        Checked("Installing the speech packages", Run(python, "-m pip install --quiet " + Quote(Pins.PythonPackages)));
        Checked("Installing Lu's voice", Run(python, "-m pip install --quiet " + Quote(Pins.VoicePackages)));
        if (Edition == "Full")
        {
            Checked("Installing PyTorch", Run(python, "-m pip install --quiet " + Quote(Pins.TorchCpu)));
            // FunASR goes into its own folder with --target and without its dependencies, apart
            // from the packages installed into the environment.
            Checked("Installing FunASR", Run(python, "-m pip install --quiet --no-deps --target " + Quote(Path.Combine(InstallDir, @"runtime\funasr-lib")) + " " + Pins.FunAsr));
        }

        if (Edition == "Full")
        {
            Step("llama.cpp (GitHub) and Lu");
            string llama = Path.Combine(InstallDir, @"runtime\llama");
            // Cleared first, so the zips unpacked into it below hold only this run's files.
            if (Directory.Exists(llama)) Directory.Delete(llama, true);
            foreach (string[] file in LlamaFiles)
            {
                Get(Pins.LlamaBase + "/" + file[0],
                    Path.Combine(downloads, file[0]), file[1], false);
                Unzip(Path.Combine(downloads, file[0]), llama);
            }
            string lu = Path.Combine(InstallDir, @"models\lu");
            Get(BaseUrl, Path.Combine(lu, "lu-base-q4_0.gguf"), Pins.BaseSha, false);
            Get(AdapterUrl, Path.Combine(lu, "lu-adapter-f32.gguf"), Pins.AdapterSha, true);
            // The first llama-server.exe found anywhere below the llama folder is the one written
            // into the configuration.
            string[] exes = Directory.GetFiles(llama, "llama-server.exe", SearchOption.AllDirectories);
            if (exes.Length == 0) throw new Exception("llama.cpp has no llama-server.exe. Run setup again.");
            // A JSON array of the executable and its arguments. -ngl is "32" with an NVIDIA card
            // and "0" without; threads are half the logical processors but at least 4, so 12 gives
            // 6 and 6 gives 4. UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(Path.Combine(lu, "lu-config.json"), new JavaScriptSerializer().Serialize(new string[] { exes[0], "-m", Path.Combine(lu, "lu-base-q4_0.gguf"), "--lora", Path.Combine(lu, "lu-adapter-f32.gguf"), "-ngl", UseCuda ? "32" : "0", "--no-kv-offload", "-b", "256", "-ub", "128", "-t", Math.Max(4, Environment.ProcessorCount / 2).ToString() }), new UTF8Encoding(false));
        }
        else
        {
            Step("Lite edition: Lu is not installed");
            Note("Readings by Lu and AI-drafted report text are off. Run setup again and choose Full on a computer with 16 GB of memory to add them.");
        }
        // Written after the edition-specific steps, so the constructor picks this edition up again
        // on the next run.
        File.WriteAllText(EditionFile, Edition, new UTF8Encoding(false));

        Step("Shortcut");
        WriteResource("Start-AcuteWindow.ps1", Path.Combine(InstallDir, "Start-AcuteWindow.ps1"));
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Acute Window.lnk"), exe, "", InstallDir, "Start Acute Window");

        Step("Uninstaller");
        // The uninstall script beside the app files, and the registry entry
        // that Windows shows in Add/Remove programs.
        WriteResource("Uninstall-AcuteWindow.ps1", Path.Combine(InstallDir, "Uninstall-AcuteWindow.ps1"));
        string version = "1.0.0";
        // "1.0.0" stays when the package has no readable VERSION file.
        try { version = File.ReadAllText(Path.Combine(app, "VERSION")).Trim(); } catch { }
        long installed = 0;
        // Counts every file under the install folder, the downloads included; EstimatedSize below
        // is in kilobytes, hence the division by 1024.
        foreach (string file in Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories))
            try { installed += new FileInfo(file).Length; } catch { }
        // HKEY_CURRENT_USER, so the entry is written without administrative rights.
        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AcuteWindow"))
        {
            entry.SetValue("DisplayName", "Acute Window");
            entry.SetValue("DisplayVersion", version);
            entry.SetValue("Publisher", "BelsaVia, Inc.");
            entry.SetValue("InstallLocation", InstallDir);
            // Uninstalling is the app's own executable run with --uninstall.
            entry.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            entry.SetValue("URLInfoAbout", "https://belsavia.com");
            entry.SetValue("HelpTelephone", "(555) 010-0199");
            entry.SetValue("DisplayIcon", exe);
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            entry.SetValue("EstimatedSize", (int)(installed / 1024), RegistryValueKind.DWord);
            // The false argument makes this a no-op when the value does not exist.
            entry.DeleteValue("QuietUninstallString", false);
        }
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Acute Window");
        Directory.CreateDirectory(startMenu);
        Shortcut(Path.Combine(startMenu, "Acute Window.lnk"), exe, "", InstallDir, "Start Acute Window");
        Shortcut(Path.Combine(startMenu, "Uninstall Acute Window.lnk"), exe, "--uninstall", InstallDir, "Remove Acute Window from this computer (patient records are kept)");

        Step("Done");
        Note("Open Acute Window from the shortcut on your desktop or the Start menu. The first session takes a little longer while the models load. To remove it: Start menu > Acute Window > Uninstall Acute Window, or Settings > Apps.");
    }

    // Command-line arguments in double quotes: one, or a list.
    private static string Quote(string s)
    {
        // Wraps a single argument in double quotes so a path with spaces reaches the program as
        // one argument.
        return "\"" + s + "\"";
    }

    private static string Quote(string[] items)
    {
        // Each item gets its own quotes: {"a", "b c"} becomes "a" "b c".
        return "\"" + string.Join("\" \"", items) + "\"";
    }

    private void CloseRunning()
    {
        // Both sides are lower-cased, so the folder match below ignores case.
        string folder = InstallDir.ToLowerInvariant();
        try
        {
            using (ManagementObjectSearcher finder = new ManagementObjectSearcher(
                "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'AcuteWindow.exe' OR Name = 'node.exe' OR Name = 'python.exe' OR Name = 'llama-server.exe'"))
            {
                foreach (ManagementBaseObject process in finder.Get())
                {
                    int pid = Convert.ToInt32(process["ProcessId"]);
                    string path = (Convert.ToString(process["ExecutablePath"]) ?? "").ToLowerInvariant();
                    string line = (Convert.ToString(process["CommandLine"]) ?? "").ToLowerInvariant();
                    // The installer never closes itself.
                    if (pid == Process.GetCurrentProcess().Id) continue;
                    if (path.StartsWith(folder) || line.Contains(folder))
                    {
                        Note("closing " + process["Name"] + " (Acute Window was running)");
                        // Each kill waits up to 10 s for the process to exit; failures for single
                        // processes, and any WMI error as a whole, are ignored.
                        try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(10000); } }
                        catch { }
                    }
                }
            }
        }
        catch { }
    }

    private static void WriteResource(string name, string target)
    {
        // Copies a text resource embedded in this executable out to a file, written with a UTF-8
        // byte-order mark (UTF8Encoding(true)).
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            File.WriteAllText(target, reader.ReadToEnd(), new UTF8Encoding(true));
    }

    // Windows Shell links, via the shell's own ShellLink and IShellLinkW
    // interop types.
    private static void Shortcut(string path, string target, string args, string folder, string description)
    {
        // Creates the shell link COM object and fills in target, arguments, working folder, icon
        // (index 0 of the target) and tooltip text before IPersistFile writes the .lnk file.
        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(target);
        link.SetArguments(args);
        link.SetWorkingDirectory(folder);
        link.SetIconLocation(target, 0);
        link.SetDescription(description);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
    }
}
