/*
 * Tests LiveUpdateUtils in a temp working folder, with .sh installers. Download places a zip at
 * the updater's download path for a version. The zip can hold a setup.sh that writes its arguments
 * to installer-args.txt and prints a chosen number of lines. The tests follow an update through
 * its stages: Execute runs the installer and records the version in lastUpdateInfo.txt,
 * IsLiveUpdateSuccessfull later confirms or rejects that record, and the cleanup methods remove
 * what is left.
 */
using System.IO.Compression;

namespace lorviNia.LiveUpdate.Tests;

public class LiveUpdateUtilsTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("liveupdate-").FullName;
    private string ArgsFile => Path.Combine(_work, "installer-args.txt");
    private string InfoFile => Path.Combine(_work, "lastUpdateInfo.txt");

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>
    /// The .sh extension makes the updater look for setup.sh, as the "No .sh file found" error
    /// shows.
    /// </summary>
    private LiveUpdateUtils NewUpdater() => new(_work) { InstallerExtension = ".sh" };

    /// <summary>A zip holding, when asked, an executable installer that records its arguments and prints outputLines lines.</summary>
    private string MakeZip(bool withInstaller, int outputLines)
    {
        var content = Directory.CreateTempSubdirectory("liveupdate-zip-").FullName;
        File.WriteAllText(Path.Combine(content, "readme.txt"), "update");
        if (withInstaller)
        {
            var installer = Path.Combine(content, "setup.sh");
            // printf writes one argument per line. seq N then prints the numbers 1 to N.
            File.WriteAllText(installer, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{ArgsFile}'\nseq {outputLines}\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var zip = Path.Combine(_work, Guid.NewGuid() + ".zip");
        ZipFile.CreateFromDirectory(content, zip);
        Directory.Delete(content, true);
        return zip;
    }

    private string Download(LiveUpdateUtils updater, string version, bool withInstaller = true, int outputLines = 0)
    {
        var downloadPath = updater.GetLiveUpdateDownloadPath("app", version);
        Directory.CreateDirectory(Path.GetDirectoryName(downloadPath)!);
        // Copy without overwrite throws if that version's zip is already there, so each call uses
        // a new version.
        File.Copy(MakeZip(withInstaller, outputLines), downloadPath);
        return downloadPath;
    }

    [Fact]
    public async Task ExecuteRunsTheInstallerAndRecordsTheVersion()
    {
        var updater = NewUpdater();
        updater.AddInstallArgs("/norestart");
        // The installer prints more than a pipe holds.
        var downloadPath = Download(updater, "1.2.0", outputLines: 100000);
        // An older zip beside the new one, which Execute must delete.
        var oldDownload = Path.Combine(Path.GetDirectoryName(downloadPath)!, "app-1.1.0.zip");
        File.WriteAllText(oldDownload, "old");

        string? error = null;
        // Running on a worker lets a hung installer fail the test after 30 seconds instead of
        // blocking it. Execute's error becomes the assertion message.
        var execute = Task.Run(() => updater.Execute(downloadPath, out error));
        Assert.True(await execute.WaitAsync(TimeSpan.FromSeconds(30)), error);

        // The lines are sorted, so only the set of arguments is checked and not the order in which
        // /quiet and /norestart are passed.
        Assert.Equal(["/norestart", "/quiet"], File.ReadAllLines(ArgsFile).Order());
        // The record holds the bare version text with no newline.
        Assert.Equal("1.2.0", File.ReadAllText(InfoFile));
        Assert.False(File.Exists(oldDownload));
    }

    [Fact]
    public void ExecuteWithoutInstallerFailsAndCleansTheFolders()
    {
        var updater = NewUpdater();

        // With no installer, Execute returns false. The message names the missing .sh file and
        // reports that the download and extract folders were removed.
        Assert.False(updater.Execute(Download(updater, "1.2.0", withInstaller: false), out var error));

        Assert.Contains("No .sh file found", error);
        Assert.Contains("folders were cleaned", error);
        Assert.False(Directory.Exists(Path.Combine(_work, updater.DownloadPath)));
        Assert.False(Directory.Exists(Path.Combine(_work, updater.ExtractPath)));
    }

    [Fact]
    public void NextStartConfirmsTheRecordedVersionOnce()
    {
        var updater = NewUpdater();
        Assert.True(updater.Execute(Download(updater, "1.2.0"), out _));
        Assert.True(updater.IsLiveUpdateSuccessfull("1.2.0"));
        // The first check consumes the record, so checking the same version again finds nothing
        // pending.
        Assert.False(updater.IsLiveUpdateSuccessfull("1.2.0"));

        Assert.True(updater.Execute(Download(updater, "1.3.0"), out _));
        // A record of 1.3.0 while 1.2.0 runs means the update did not take effect. The exception
        // names both versions, and the record is deleted anyway.
        var failure = Assert.Throws<LiveUpdateFailedException>(() => updater.IsLiveUpdateSuccessfull("1.2.0"));
        Assert.Contains("from 1.3.0 to 1.2.0", failure.Message);
        Assert.False(File.Exists(InfoFile));
    }

    [Fact]
    public void NextStartCallbackCallsTheSuccessOrFailAction()
    {
        var updater = NewUpdater();
        var calls = new List<string>();
        Assert.True(updater.Execute(Download(updater, "1.2.0"), out _));
        updater.IsLiveUpdateSuccessfull("1.2.0", () => calls.Add("success"), calls.Add);
        Assert.True(updater.Execute(Download(updater, "1.3.0"), out _));
        // In this overload, the mismatch goes to the failure action as its message instead of
        // being thrown.
        updater.IsLiveUpdateSuccessfull("1.2.0", () => calls.Add("success"), calls.Add);

        Assert.Equal(2, calls.Count);
        Assert.Equal("success", calls[0]);
        Assert.Contains("from 1.3.0 to 1.2.0", calls[1]);
        Assert.False(File.Exists(InfoFile));
    }

    [Fact]
    public void CleanUpRemovesExtractedFilesDownloadsAndUpdateInfo()
    {
        var updater = NewUpdater();
        Assert.True(updater.Execute(Download(updater, "1.2.0"), out _));

        // Each call removes one of the three things Execute leaves behind: the extracted files,
        // the downloads and the version record.
        updater.ClearOldExtractedFiles();
        updater.CleaFolder(updater.DownloadPath);
        LiveUpdateUtils.DeleteLastUpdateInfo(InfoFile);

        Assert.False(Directory.Exists(Path.Combine(_work, updater.ExtractPath)));
        Assert.False(Directory.Exists(Path.Combine(_work, updater.DownloadPath)));
        Assert.False(File.Exists(InfoFile));
    }
}
