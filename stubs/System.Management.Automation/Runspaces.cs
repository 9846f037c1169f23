// Stand-in for the PowerShell 5 host (System.Management.Automation.Runspaces: RunspaceFactory,
// Runspace, Pipeline, Command) and PSObject: a pipeline's commands are handed to a PowerShell
// executable ("powershell" on Windows, else "pwsh") and its output comes back as one object.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public override string ToString() => BaseObject?.ToString() ?? "";
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }

    public class Runspace : IDisposable
    {
        public bool IsOpen { get; private set; }

        public void Open() => IsOpen = true;

        public void Close() => IsOpen = false;

        public void Dispose() => Close();

        public Pipeline CreatePipeline()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The runspace is not open.");
            return new Pipeline();
        }
    }

    public class Command
    {
        public Command(string command, bool isScript = false)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command));

        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
    }

    public class Pipeline
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>Runs the commands piped one into the next; the output text is one result.</summary>
        public Collection<PSObject> Invoke()
        {
            string script = string.Join(" | ", Commands.Select(c => c.IsScript ? "& {" + c.CommandText + "}" : c.CommandText));
            // Each Invoke starts a new PowerShell process, so variables, functions and modules
            // from one pipeline are gone in the next, unlike a real runspace, which keeps its
            // session state between pipelines.
            ProcessStartInfo start = new ProcessStartInfo(Environment.OSVersion.Platform == PlatformID.Win32NT ? "powershell" : "pwsh",
                "-NoProfile -NonInteractive -Command -")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process shell = Process.Start(start))
                {
                    shell.StandardInput.WriteLine(script);
                    shell.StandardInput.Close();
                    string output = shell.StandardOutput.ReadToEnd();
                    string error = shell.StandardError.ReadToEnd();
                    shell.WaitForExit();
                    // Error text only becomes this exception when the process fails with no
                    // output; otherwise it is dropped, while PowerShell keeps non-terminating
                    // errors in the pipeline's Error stream.
                    if (shell.ExitCode != 0 && output.Length == 0)
                        throw new RuntimeException(error);
                    Collection<PSObject> results = new Collection<PSObject>();
                    if (output.Trim().Length > 0)
                        results.Add(new PSObject(output));
                    return results;
                }
            }
            catch (ComponentModel.Win32Exception e)
            {
                throw new RuntimeException("PowerShell could not be started: " + e.Message, e);
            }
        }
    }
}
