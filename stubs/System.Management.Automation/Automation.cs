// Stand-in for the engine of Windows PowerShell 5.1 (System.Management.Automation), which no
// registry serves for net48. Used only where the build is not on Windows. It holds just the
// members that the launcher calls and runs no script: Invoke returns an empty result with no
// errors, so the launcher's own code runs up to the host.
using System;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public class Runspace : IDisposable
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public void Open() { }
        public void Dispose() { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(); }
    }
}

namespace System.Management.Automation
{
    public class PSObject { }

    public class ErrorRecord { }

    public class PSDataStreams
    {
        public readonly Collection<ErrorRecord> Error = new Collection<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get { return Streams.Error.Count > 0; } }
        public static PowerShell Create() { return new PowerShell(); }
        public PowerShell AddScript(string script) { return this; }
        public PowerShell AddParameter(string name, object value) { return this; }
        public Collection<PSObject> Invoke() { return new Collection<PSObject>(); }
        public void Dispose() { }
    }
}
