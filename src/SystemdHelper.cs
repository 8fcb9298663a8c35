/*
 * Runs an update command as a transient systemd unit and waits for its result. CallUpdate gives
 * the unit a random suffix and starts it with systemd-run. MonitorExitCode then polls the unit's
 * SubState until it stops running and reads ExecMainStatus for the command's exit code.
 * --remain-after-exit keeps the finished unit loaded so these properties can still be read, and a
 * non-zero status becomes an exception.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace lorviNia.LiveUpdate;

public static class SystemdHelper
{
    private const string SYSTEMCTL = "/usr/bin/systemctl";
    
    public static void CallUpdate(string packageName, string updateCommand, string proxyCommand)
    {
        var random = new Random(DateTime.Now.Millisecond);
        var unitName = $"liveupdate-{packageName}-{random.Next()}";
        var updateProc = CallSystemd(unitName, updateCommand, proxyCommand);
        MonitorExitCode(unitName, updateProc);
    }

    private static Process CallSystemd(string unitName, string updateCommand, string proxyCommand)
    {
        // Options must come before the command, so the proxy --setenv flags precede updateCommand.
        // Without --wait, systemd-run returns once the unit has started, so its exit code reflects
        // only the launch.
        var updateProc =
            Process.Start("/usr/bin/systemd-run", $"--remain-after-exit {QuoteArgument("--unit=" + unitName)} {proxyCommand} {updateCommand}");
        updateProc.WaitForExit();
        if (updateProc.ExitCode != 0)
        {
            var exitCode = updateProc.ExitCode;
            updateProc.Dispose();
            throw new Exception($"Error calling systemd-run while updating. Exit code: {exitCode}");
        }

        // The Process is returned to the caller and disposed in MonitorExitCode's finally block.
        return updateProc;
    }
    
    private static void MonitorExitCode(string unitName, Process updateProc)
    {
        try
        {
            /*
            api command returns faster than the output of systemctl property show
            value errDirDontExist after the unit ends, but before and during execution
            it returns errEmpty, which causes an error since it is different from 0.
            so we need to wait for the systemctl command to primary exit before acquiring
            the return to the api command
            */
            WaitForUnitExit(unitName);
            var processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = SYSTEMCTL;
            processStartInfo.Arguments = "show  " + QuoteArgument(unitName) + "  -p ExecMainStatus";
            processStartInfo.RedirectStandardOutput = true;
            using var detailsProc = Process.Start(processStartInfo);
            detailsProc?.WaitForExit();
            if (detailsProc?.ExitCode != 0)
            {
                throw new Exception($"Error getting systemd-run exit code while updating. Exit code: {updateProc.ExitCode}");
            }
            
            var output = detailsProc.StandardOutput.ReadLine();
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new Exception("Error getting systemd-run exit code while updating. Exit code is null");
            }

            // For the output ExecMainStatus=3 the group captures 3, which raises the update script
            // failure. Because .* is greedy, the digits after the last = are the ones captured.
            var match = Regex.Match(output, "^.*=([0-9]+)$", RegexOptions.ECMAScript);
            if (!match.Success)
            {
                throw new Exception("Error getting systemd-run exit code while updating. Unknown exit code");
            }

            var updateProcessExitCode = int.Parse(match.Groups[1].ToString());
            if (updateProcessExitCode != 0)
            {
                throw new Exception("Update script failed. Error code: " + updateProcessExitCode);
            }
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original stack trace after the message is written.
            Console.Write("Error while monitoring exit code: " + ex.Message);
            throw;
        }
        finally
        {
            updateProc.Dispose();
        }
    }

    /// <summary>
    /// Polls once a second and stops when SubState is anything other than exactly running, or when
    /// systemctl exits with a non-zero code.
    /// </summary>
    private static void WaitForUnitExit(string unitName)
    {
        while (true)
        {
            var processStartInfo = new ProcessStartInfo(SYSTEMCTL, "show " + QuoteArgument(unitName) + " -p SubState") { RedirectStandardOutput = true };
            using var proc = Process.Start(processStartInfo);
            var output = proc.StandardOutput.ReadLine();
            proc.WaitForExit();
            if (proc.ExitCode != 0 || output != "SubState=running")
            {
                break;
            }

            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Uses the same quoting as LinuxLiveUpdate.QuoteArgument, here for the unit name in systemctl
    /// and systemd-run arguments.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            sb.Append(c);
            backslashes = 0;
        }

        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
