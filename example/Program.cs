// An application that updates itself with lorviNia.LiveUpdate:
//   example install <update.zip> <version>   installs an update zip (its installer gets /quiet)
//   example linux <package>                  updates a Linux package (signed script or apt-get)
using System.Reflection;
using lorviNia.LiveUpdate;
using Microsoft.Extensions.Configuration;

// Checks how the last update turned out, then runs the command given in the arguments. For
// install, it copies the zip to the updater's download path for that version and lets Execute
// install it. For linux, it hands appsettings.json from the binary's folder to
// LinuxLiveUpdate.Update. ToString(3) keeps three version parts, e.g. 1.2.0, the same form that
// the update record holds.
var appVersion = Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3);
var updater = new LiveUpdateUtils(Directory.GetCurrentDirectory())
{
    InstallerExtension = OperatingSystem.IsWindows() ? ".exe" : ".sh"
};

try
{
    // A recorded version that differs from the running one is raised as LiveUpdateFailedException,
    // not returned as false.
    Console.WriteLine(updater.IsLiveUpdateSuccessfull(appVersion)
        ? $"The last update to {appVersion} succeeded."
        : $"Version {appVersion}: no update is pending.");
}
catch (LiveUpdateFailedException e)
{
    Console.WriteLine(e.Message);
}

switch (args)
{
    case ["install", var zip, var version]:
        var downloadPath = updater.GetLiveUpdateDownloadPath("example", version);
        Directory.CreateDirectory(Path.GetDirectoryName(downloadPath)!);
        File.Copy(zip, downloadPath, true);
        var installed = updater.Execute(downloadPath, out var errorMessage);
        Console.WriteLine(installed ? $"Installed {version}." : errorMessage);
        // The exit code is 0 after a successful install and 1 after a failed one.
        return installed ? 0 : 1;
    case ["linux", var package]:
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .Build();
        LinuxLiveUpdate.Update(configuration, package);
        Console.WriteLine($"Updated {package}.");
        return 0;
    default:
        Console.WriteLine("usage: example install <update.zip> <version> | example linux <package>");
        // Running with no arguments only prints the usage and exits with 0. Unknown arguments exit
        // with 2.
        return args.Length == 0 ? 0 : 2;
}
