/*
 * Runs a Linux package update as a systemd unit, using either a signed package script or apt-get.
 * Update chooses the method from what exists on disk and builds a command line. It passes that
 * command, with proxy environment flags from GetProxyConfig, to SystemdHelper.CallUpdate, which
 * blocks until the unit ends and throws on failure. Paths and values placed on these command lines
 * go through QuoteArgument.
 */
using System.Diagnostics;
using System.Text;
using System.Web;
using Microsoft.Extensions.Configuration;
using lorviNia.LiveUpdate.Models;
using lorviNia.Security;

namespace lorviNia.LiveUpdate;

public static class LinuxLiveUpdate
{
    private const string GPG_KEY = "/usr/share/keyrings/torrelio.public";
    private const string APT_GET = "/usr/bin/apt-get";

    public static void Update(IConfiguration configuration, string packageName)
    {
        string updateCommand = string.Empty;
        var packageFolder = Path.Combine("/etc/torrelio-packages/", packageName);
        var signedShellScript = Path.Combine(packageFolder, "torrelio-package.sig");

        // A signed script takes precedence, and apt-get is used only when the package folder has
        // no .sig file.
        if (File.Exists(signedShellScript))
        {
            if (!File.Exists(GPG_KEY)) throw new Exception("Can not verify torrelio-package.sh because the signing key is missing");
            
            var shellScript = Path.Combine(packageFolder, "torrelio-package.sh");
            // Removing any earlier copy means the script that runs can only be what this gpg call
            // writes.
            File.Delete(shellScript);
            
            // gpg checks the signature against the single keyring and writes the signed content to
            // the .sh path. A non-zero exit code means verification failed.
            using var gpgVerifyProc = Process.Start("gpg", $"--no-default-keyring --keyring {QuoteArgument(GPG_KEY)} --output {QuoteArgument(shellScript)} --decrypt {QuoteArgument(signedShellScript)}");
            gpgVerifyProc.WaitForExit();
            if (gpgVerifyProc.ExitCode != 0)
            {
                throw new Exception("torrelio-package.sh has a invalid signature");
            }

            // Mode 500 gives the owner read and execute only, so the script can be launched
            // directly as the command.
            using var chmodProc = Process.Start("chmod", $"500 -- {QuoteArgument(shellScript)}");
            chmodProc.WaitForExit();
            
            updateCommand = $"{QuoteArgument(shellScript)} install {QuoteArgument(packageName)}";
        }
        else if (File.Exists(APT_GET))
        {
            using var proc = Process.Start(APT_GET, "-y update");
            proc.WaitForExit();
            // --only-upgrade leaves a package that is not installed uninstalled, and -- stops the
            // package name from being read as an option.
            updateCommand = $"{APT_GET} install -y --only-upgrade -- {QuoteArgument(packageName)}";
        }
        else
        {
            throw new NotSupportedException("There are no update methods available for this platform");
        }

        SystemdHelper.CallUpdate(packageName, updateCommand, GetProxyConfig(configuration));
    }

    /// <summary>
    /// Builds systemd-run --setenv flags for http_proxy and https_proxy. It returns an empty string
    /// when neither the gateway nor the proxy is enabled with a host, and an enabled gateway wins
    /// over the proxy.
    /// </summary>
    private static string GetProxyConfig(IConfiguration configuration)
    {
        var addProxyArguments = "";
        var proxySettings = configuration.GetSection(nameof(ProxySettings)).Get<ProxySettings>();
        var gatewaySettings = configuration.GetSection(nameof(GatewaySettings)).Get<GatewaySettings>();

        if (gatewaySettings is { IsEnabled: true } && !string.IsNullOrWhiteSpace(gatewaySettings.Host))
        {
            addProxyArguments += $"{IpAddressHelper.ResolveAddressType(gatewaySettings.Host)}:{gatewaySettings.Port}";
        }
        else if (proxySettings is { IsEnabled: true } && !string.IsNullOrWhiteSpace(proxySettings.Host))
        {
            if (!string.IsNullOrWhiteSpace(proxySettings.Username) && !string.IsNullOrWhiteSpace(proxySettings.Password))
            {
                var decryptedUsername = CriptographyHelper.Decrypt(proxySettings.Username, AppDataHelper.GetAppDatakey());
                var decryptedPassword = CriptographyHelper.Decrypt(proxySettings.Password, AppDataHelper.GetAppDatakey());
                addProxyArguments += $"{HttpUtility.UrlEncode(decryptedUsername)}:{HttpUtility.UrlEncode(decryptedPassword)}@";
            }
            else if (!string.IsNullOrWhiteSpace(proxySettings.Username))
            {
                var decryptedUsername = CriptographyHelper.Decrypt(proxySettings.Username, AppDataHelper.GetAppDatakey());
                addProxyArguments += $"{HttpUtility.UrlEncode(decryptedUsername)}@";
            }

            addProxyArguments += $"{IpAddressHelper.ResolveAddressType(proxySettings.Host)}:{proxySettings.Port}";
        }
        else
        {
            return string.Empty;
        }

        return $"{QuoteArgument("--setenv=http_proxy=http://" + addProxyArguments)} {QuoteArgument("--setenv=https_proxy=http://" + addProxyArguments)}";
    }

    /// <summary>
    /// Wraps a value in double quotes using the rules Process.Start applies when splitting an
    /// argument string. Backslashes are doubled only before a quote or at the end, and a quote gets
    /// one more backslash, so a"b becomes "a\"b" and c:\d\ becomes "c:\d\\".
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
