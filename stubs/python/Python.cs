// Stand-in for the client's bundled Windows Python (python/python.exe). It hands its arguments
// on to the machine's python3 and returns its exit code; the child shares this process's
// standard streams, so its output passes through.
using System;
using System.Diagnostics;
using System.Linq;

internal class Python
{
    private static int Main(string[] args)
    {
        // Mono splits Arguments as a shell does, so each argument is double-quoted with its
        // backslashes and quotes escaped.
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        try
        {
            using (Process child = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
            {
                child.WaitForExit();
                return child.ExitCode;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("python3: " + error.Message);
            return 1;
        }
    }
}
