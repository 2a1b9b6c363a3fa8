/*
 * Runs the built launcher as a separate Mono process and checks what it leaves on disk, each test
 * in its own temporary folder that Dispose deletes. Run starts the process with optional PATH and
 * XDG_DATA_HOME overrides and returns the exit code and standard error. SelfTest adds the
 * self-test flag and a data folder. The tests cover unpacking and restoring the client bundle,
 * argument errors, a missing python3, applying an update, and the sizes of the Graphite images.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// Runs the built launcher under Mono as a user would, each test with its own data folder.
public class LauncherTests : IDisposable
{
    private static readonly string Base = AppContext.BaseDirectory;
    /// <summary>
    /// Five levels up from the test output folder, where the launcher and Graphite projects sit
    /// side by side.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Base, "..", "..", "..", "..", ".."));
    /// <summary>
    /// The folder above the test output folder is taken as the build configuration, so the launcher
    /// is looked for in the matching build.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(Base).Parent.Name;
    private static readonly string Exe = Path.Combine(Root, "RalvaNo", "bin", Configuration, "net48", "RalvaNo.exe");
    private readonly string temp = Directory.CreateTempSubdirectory("ralvano-").FullName;

    public void Dispose() { Directory.Delete(temp, true); }

    private (int code, string error) Run(string exe, string path, string xdg, params string[] args)
    {
        // Mono is named by absolute path, so an overridden PATH doesn't stop it from starting.
        // Standard output is redirected only to be read and discarded.
        ProcessStartInfo start = new ProcessStartInfo("/usr/bin/mono") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // A null path or xdg leaves the variable as this process has it.
        if (path != null) start.Environment["PATH"] = path;
        if (xdg != null) start.Environment["XDG_DATA_HOME"] = xdg;
        using (Process process = Process.Start(start))
        {
            string error = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error);
        }
    }

    private (int code, string error) SelfTest(string data) { return Run(Exe, null, null, "--self-test", "--data-dir", data); }

    [Fact]
    public void SelfTestUnpacksTheClientAndChecksTheRuntime()
    {
        string data = Path.Combine(temp, "data");
        var result = SelfTest(data);
        Assert.True(result.code == 0, result.error);
        Assert.True(File.Exists(Path.Combine(data, "runtime", "client", "Installer.ps1")));
        Assert.Contains("BUNDLED_RUNTIME_OK", File.ReadAllText(Path.Combine(data, "runtime-test.txt")));
        Assert.True(File.Exists(Path.Combine(data, "ui-test.txt")));
    }

    [Fact]
    public void SecondStartRestoresTheBundleAndRemovesLeftovers()
    {
        string data = Path.Combine(temp, "data"), client = Path.Combine(data, "runtime", "client");
        Assert.Equal(0, SelfTest(data).code);
        string kept = Path.Combine(client, "Installer.ps1"), changed = Path.Combine(client, "vehicle.png");
        // The fixed timestamp is restored later only if the second start leaves the unchanged file
        // untouched.
        DateTime written = new DateTime(2020, 1, 1);
        File.SetLastWriteTimeUtc(kept, written);
        byte[] bundled = File.ReadAllBytes(changed);
        File.WriteAllText(changed, "changed");
        File.WriteAllText(Path.Combine(client, "demo_backend.py"), "");
        string update = Path.Combine(data, "state", "updates", "RalvaNo-2.0.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(update));
        File.WriteAllText(update, "");

        Assert.Equal(0, SelfTest(data).code);
        Assert.Equal(written, File.GetLastWriteTimeUtc(kept));
        Assert.Equal(bundled, File.ReadAllBytes(changed));
        Assert.False(File.Exists(Path.Combine(client, "demo_backend.py")));
        Assert.False(File.Exists(update));
    }

    [Fact]
    public void DataDirWithoutValueFails()
    {
        var result = Run(Exe, null, null, "--self-test", "--data-dir");
        Assert.Equal(1, result.code);
        Assert.Contains("Missing data directory", result.error);
    }

    [Fact]
    public void FailedPythonCheckFailsTheSelfTest()
    {
        string data = Path.Combine(temp, "data");
        // PATH points at a folder that doesn't exist, so no python3 can be found and the runtime
        // check must fail.
        var result = Run(Exe, Path.Combine(temp, "no-python"), null, "--self-test", "--data-dir", data);
        Assert.Equal(1, result.code);
        Assert.Contains("python3", File.ReadAllText(Path.Combine(data, "runtime-test.txt")));
    }

    [Fact]
    public void ApplyUpdateReplacesTheDestinationAndStartsIt()
    {
        string app = Path.Combine(temp, "app"), xdg = Path.Combine(temp, "xdg");
        Directory.CreateDirectory(app);
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Exe))) File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        string destination = Path.Combine(app, "RalvaNo.exe");
        File.WriteAllText(destination, "old");
        int ended;
        // The ID of a process that has already exited is passed as the one the update waits for,
        // so the update needn't wait.
        using (Process gone = Process.Start("true")) { gone.WaitForExit(); ended = gone.Id; }

        var result = Run(Exe, null, xdg, "--apply-update", destination, ended.ToString());
        Assert.True(result.code == 0, result.error);
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(destination));
        // The started copy unpacks its client into its own data folder.
        string state = Path.Combine(xdg, "Camry80Studio", "state");
        // Waits up to 300 × 100 ms, 30 seconds, for the started copy to create its state folder.
        for (int i = 0; i < 300 && !Directory.Exists(state); i++) Thread.Sleep(100);
        Assert.True(Directory.Exists(state));
    }

    [Fact]
    public void GraphiteHoldsImagesLargeEnoughForItsCrops()
    {
        Assembly graphite = Assembly.LoadFile(Path.Combine(Root, "RalvaNo.Graphite", "bin", Configuration, "net48", "RalvaNo.Graphite.exe"));
        Assert.NotNull(graphite.GetManifestResourceStream("Studio.Vehicle"));
        // The demo header crops Int32Rect(185,155,1800,380) from Studio.Logo, and live mode crops the
        // same placeholder, bundled as logo.png, up to y 946.
        byte[] header = new byte[24];
        graphite.GetManifestResourceStream("Studio.Logo").ReadExactly(header);
        // PNG stores the width big-endian at byte 16 and the height at byte 20. The width must
        // reach 185 + 1800 = 1985. The header crop ends at y 155 + 380 = 535, so the height floor
        // of 946 comes from live mode.
        Assert.True(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)) >= 1985);
        Assert.True(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)) >= 946);
    }
}
