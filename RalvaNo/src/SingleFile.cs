/*
 * Launches the app from a single executable, or, when called with --apply-update, copies itself
 * over an installed RalvaNo.exe and starts it. A normal run takes a per-data-directory mutex and
 * syncs the embedded client.zip into runtime\client. It then sets environment variables and runs
 * the bundled Installer.ps1 in a PowerShell runspace on the STA main thread. With --self-test it
 * also checks the bundled Python and writes results to text files instead of showing dialogs.
 */
using System;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal class SingleFile
{
    /// <summary>
    /// Returns the SHA-256 of the stream from its current position as 64 lowercase hex characters,
    /// used to compare bundle entries with files on disk.
    /// </summary>
    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Builds a PowerShell single-quoted literal by doubling embedded quotes, e.g. a'b becomes
    /// 'a''b'.
    /// </summary>
    private static string Quote(string value) { return "'" + value.Replace("'", "''") + "'"; }
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Update mode expects exactly three arguments: the flag, the target path and the PID
            // of the process to wait for; the running executable is the new copy.
            if (args.Length == 3 && args[0] == "--apply-update")
            {
                string source = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                string destination = Path.GetFullPath(args[1]);
                int pid; if (!int.TryParse(args[2], out pid)) throw new Exception("Некорректный PID обновления");
                // Only a file named RalvaNo.exe, compared case-insensitively, may be overwritten.
                if (!string.Equals(Path.GetFileName(destination), "RalvaNo.exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("Некорректный путь обновления");
                // GetProcessById throws ArgumentException when no such process runs, which is
                // treated as already exited. A live process gets 60000 ms (60 s) to exit before
                // the update aborts.
                try { using (Process old = Process.GetProcessById(pid)) if (!old.WaitForExit(60000)) throw new Exception("RalvaNo не завершился для обновления"); } catch (ArgumentException) { }
                // The copy is staged beside the target so File.Replace swaps files within one
                // folder; no backup is kept.
                string prepared = destination + ".new";
                File.Copy(source, prepared, true);
                if (File.Exists(destination)) File.Replace(prepared, destination, null);
                else File.Move(prepared, destination);
                // The updated executable starts through the shell in its own folder, and this
                // process exits with 0 without waiting.
                ProcessStartInfo start = new ProcessStartInfo(destination);
                start.UseShellExecute = true;
                start.WorkingDirectory = Path.GetDirectoryName(destination);
                Process.Start(start);
                return 0;
            }
            bool testMode = Array.IndexOf(args, "--self-test") >= 0;
            string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Camry80Studio");
            // --data-dir replaces the default LocalApplicationData root and throws when it is the
            // last argument.
            int dataDirIndex = Array.IndexOf(args, "--data-dir");
            if (dataDirIndex >= 0)
            {
                if (dataDirIndex + 1 >= args.Length) throw new Exception("Missing data directory");
                dataRoot = Path.GetFullPath(args[dataDirIndex + 1]);
            }
            // The mutex name includes the data root's hash, so instances using different data
            // directories do not block each other; Local\ limits it to the current session.
            using (Mutex single = new Mutex(false, "Local\\Camry80Studio-" + dataRoot.GetHashCode().ToString("X")))
            {
                bool owns = false;
                try { owns = single.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) { MessageBox.Show("Программа уже открыта.", "RalvaNo · Camry 80"); return 1; }
                try
                {
                string bundleId; using (Stream bundlePart = Assembly.GetExecutingAssembly().GetManifestResourceStream("client.zip")) bundleId = Hash(bundlePart).Substring(0, 16);
                string clientRoot = Path.Combine(dataRoot, "runtime", "client");
                Directory.CreateDirectory(clientRoot);
                using (Stream bundle = Assembly.GetExecutingAssembly().GetManifestResourceStream("client.zip"))
                using (ZipArchive archive = new ZipArchive(bundle, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry item in archive.Entries)
                    {
                        // Resolving the full path and requiring the clientRoot prefix plus a
                        // separator rejects entries such as ..\x that would land outside the
                        // folder.
                        string destination = Path.GetFullPath(Path.Combine(clientRoot, item.FullName));
                        if (!destination.StartsWith(clientRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid bundle path");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        string hash; using (Stream stream = item.Open()) hash = Hash(stream);
                        // Files whose hash already matches the entry are left untouched, so repeat
                        // launches only rewrite changed files.
                        if (File.Exists(destination)) using (FileStream current = File.OpenRead(destination)) if (Hash(current) == hash) continue;
                        // Each entry is opened a second time because the first stream was consumed
                        // by hashing; it is written to .new and flushed to disk before replacing
                        // the old file.
                        using (Stream stream = item.Open()) using (FileStream output = File.Create(destination + ".new")) { stream.CopyTo(output); output.Flush(true); }
                        if (File.Exists(destination)) File.Delete(destination);
                        File.Move(destination + ".new", destination);
                    }
                // Removes these two named files from the client folder if they are present.
                foreach (string stale in new[] { "demo_backend.py", "redesign.py" })
                {
                    string legacy = Path.Combine(clientRoot, stale);
                    if (File.Exists(legacy)) File.Delete(legacy);
                }
                string stateRoot = Path.Combine(dataRoot, "state");
                Directory.CreateDirectory(stateRoot);
                string updates = Path.Combine(stateRoot, "updates");
                // Deletes update executables left in the updates folder; files that cannot be
                // deleted raise IOException and are skipped.
                if (Directory.Exists(updates)) foreach (string item in Directory.GetFiles(updates, "RalvaNo-*.exe")) try { File.Delete(item); } catch (IOException) { }
                // These variables are set on this process, so the in-process script and any
                // process it starts inherit them. The path and PID match the arguments
                // --apply-update takes.
                Environment.SetEnvironmentVariable("CAMRY_STATE_DIR", stateRoot);
                Environment.SetEnvironmentVariable("CAMRY_CACHE_DIR", Path.Combine(dataRoot, "cache"));
                Environment.SetEnvironmentVariable("CAMRY_ADB", Path.Combine(clientRoot, "tools", "adb.exe"));
                Environment.SetEnvironmentVariable("CAMRY_FASTBOOT", Path.Combine(clientRoot, "tools", "fastboot.exe"));
                Environment.SetEnvironmentVariable("RALVANO_EXE_PATH", Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
                Environment.SetEnvironmentVariable("RALVANO_PROCESS_ID", Process.GetCurrentProcess().Id.ToString());
                string python = Path.Combine(clientRoot, "python", "python.exe");
                if (testMode)
                {
                    // Runs the bundled Python in isolated mode (-I) to import the needed modules.
                    // A nonzero exit fails the self-test, and the output is saved either way.
                    using (Process proc = Process.Start(new ProcessStartInfo(python, "-I -c \"import ssl,hashlib,zipfile,cryptography; from cryptography.hazmat.primitives import serialization; print('BUNDLED_RUNTIME_OK')\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = clientRoot }))
                    {
                        string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
                        proc.WaitForExit();
                        File.WriteAllText(Path.Combine(dataRoot, "runtime-test.txt"), output);
                        if (proc.ExitCode != 0) throw new Exception(output);
                    }
                }
                using (Runspace r = RunspaceFactory.CreateRunspace())
                {
                    r.ApartmentState = ApartmentState.STA;
                    // UseCurrentThread runs the script on this STA Main thread, which window code
                    // in the script needs.
                    r.ThreadOptions = PSThreadOptions.UseCurrentThread;
                    r.Open();
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = r;
                        // The script runs from text rather than from its file, so $root is pinned
                        // to clientRoot. If a search string is absent, Replace leaves the script
                        // unchanged.
                        string script = File.ReadAllText(Path.Combine(clientRoot, "Installer.ps1")).Replace("$root=$PSScriptRoot", "$root=" + Quote(clientRoot));
                        // Injects the bundled Python path into $config just before the XAML is
                        // parsed.
                        script = script.Replace("[xml]$xaml=", "$config.python=" + Quote(python) + "\n[xml]$xaml=");
                        ps.AddScript(script);
                        if (testMode) ps.AddParameter("SelfTest", true);
                        Collection<PSObject> ui = ps.Invoke();
                        // Any error record fails the launch, and the messages are joined into the
                        // shown error.
                        if (ps.HadErrors) throw new Exception(string.Join(Environment.NewLine, ps.Streams.Error));
                        if (testMode) File.WriteAllText(Path.Combine(dataRoot, "ui-test.txt"), string.Join(Environment.NewLine, ui));
                    }
                }
                }
                finally { single.ReleaseMutex(); }
            }
            return 0;
        }
        catch (Exception error)
        {
            // Self-test runs write the full exception to stderr, while normal runs show only the
            // message in a dialog.
            if (Array.IndexOf(args, "--self-test") < 0) MessageBox.Show(error.Message, "RalvaNo · Camry 80"); else Console.Error.WriteLine(error);
            return 1;
        }
    }
}
