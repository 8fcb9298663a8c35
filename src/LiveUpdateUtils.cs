/*
 * Extracts a downloaded zip package, runs the installer inside it, and on a later start checks
 * whether the expected version is now running. GetLiveUpdateDownloadPath must be called before
 * Execute, because it stores the version that Execute writes to lastUpdateInfo.txt just before
 * starting the installer. IsLiveUpdateSuccessfull later reads that file, compares it with the
 * running version and deletes it. All folders are resolved under the work folder given to the
 * constructor.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace lorviNia.LiveUpdate;

public class LiveUpdateUtils(string workFolder)
{
    /// <summary>
    /// Must equal the installer certificate's subject and thumbprint joined by a bar, as built in
    /// ISignatureValidator.IsCertificateKeyEqual. It is compared only on Windows.
    /// </summary>
    public string CertificateKey { get; set; } = "CN=Example Software Ltd, O=Example Software Ltd, S=Example State, C=BR|2C1F02302AB3F39D011B9E23FE9FE5C62EF1EAB8";
    public string InstallerExtension { get; set; } = ".exe";
    /// <summary>
    /// Has no leading dot, because the download file name adds one, giving name-version.zip.
    /// </summary>
    public string DownloadExtension { get; set; } = "zip";

    public string DownloadPath { get; set; } = "LiveUpdateDownloads";
    public string ExtractPath { get; set; } = "LiveUpdatePackages";

    /// <summary>
    /// Starts with /quiet, and because this is a set, an argument added twice is passed once.
    /// </summary>
    private readonly HashSet<string> _installArgs = new HashSet<string> { "/quiet" };

    private string UpdateVersion = string.Empty;
    private readonly string lastUpdateInfoName = "lastUpdateInfo.txt";

    public void AddInstallArgs(params string[] args)
    {
        _installArgs.UnionWith(args);
    }

    /// <summary>
    /// When ExecuteInternal returns false, this appends the package path and size to the message
    /// and deletes both working folders. An exception from ExecuteInternal replaces any message and
    /// returns false.
    /// </summary>
    public bool Execute(string filePath, out string? errorMessage)
    {
        try
        {
            var sucess = ExecuteInternal(filePath, out errorMessage);
            if (!sucess)
            {
                errorMessage +=
                    "\nThe download and extract folders were cleaned due to errors in the LiveUpdate process.";
                try
                {
                    errorMessage += $"\nLiveUpdateFileData: {{FilePath: {filePath}, FileSize: {new FileInfo(filePath).Length}}}";
                    
                    CleaFolder(DownloadPath);
                    CleaFolder(ExtractPath);
                }
                catch (Exception e)
                {
                    errorMessage += "\nError cleaning download and extract folders: " + e.Message;
                }
            }

            return sucess;
        }
        catch (Exception e)
        {
            errorMessage = "Failed to execute the installation process. Erro: " + e.Message;
        }

        return false;
    }

    public string GetLiveUpdateDownloadPath(string name, string version)
    {
        // The version is kept for SaveUpdateInfoFile. For name app and version 1.2.0 the path is
        // workFolder/LiveUpdateDownloads/app-1.2.0.zip.
        UpdateVersion = version;
        return Path.Combine(workFolder, DownloadPath, $"{name}-{version}.{DownloadExtension}");
    }

    /// <summary>
    /// Callback that checks if the last update was successful and perform automatic cleanup
    /// Warning: This method has a cleanup system(optional)
    /// </summary>
    public void IsLiveUpdateSuccessfull(string actualVersion, Action sucessAction, Action<string>? failAction = null)
    {
        // A missing or empty record file means no update is pending, so neither action is called
        // and the file is left alone.
        var lastUpdateInfoPath = Path.Combine(workFolder, lastUpdateInfoName);
        if (!File.Exists(lastUpdateInfoPath))
        {
            return;
        }

        var expectedVersion = File.ReadAllText(lastUpdateInfoPath);
        if (string.IsNullOrEmpty(expectedVersion))
        {
            return;
        }

        if (expectedVersion == actualVersion)
        {
            try
            {
                // Exceptions from the success action are swallowed so that the record is still
                // deleted.
                sucessAction.Invoke();
            }
            catch (Exception)
            {
            }

            DeleteLastUpdateInfo(lastUpdateInfoPath);
            return;
        }

        DeleteLastUpdateInfo(lastUpdateInfoPath);

        if (failAction != null)
        {
            failAction($"The last update was not successful. Versions are different from {expectedVersion} to {actualVersion}");
        }
    }

    /// <summary>
    /// Returns false when no update is recorded and true when the recorded version matches. It
    /// throws LiveUpdateFailedException when the versions differ, and deletes the record in both of
    /// those cases.
    /// </summary>
    public bool IsLiveUpdateSuccessfull(string actualVersion)
    {
        var lastUpdateInfoPath = Path.Combine(workFolder, lastUpdateInfoName);
        if (!File.Exists(lastUpdateInfoPath))
        {
            return false;
        }

        var expectedVersion = File.ReadAllText(lastUpdateInfoPath);
        if (string.IsNullOrEmpty(expectedVersion))
        {
            return false;
        }

        // Trim lets a record with a trailing newline, such as 1.2.0 followed by a line break,
        // still match 1.2.0.
        if (expectedVersion.Trim() != actualVersion)
        {
            DeleteLastUpdateInfo(lastUpdateInfoPath);
            throw new LiveUpdateFailedException($"The last update was not successful. Versions are different from {expectedVersion} to {actualVersion}");
        }

        DeleteLastUpdateInfo(lastUpdateInfoPath);
        return true;
    }

    public static void DeleteLastUpdateInfo(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }

    private void SaveUpdateInfoFile()
    {
        File.WriteAllText(Path.Combine(workFolder, lastUpdateInfoName), UpdateVersion);
    }


    private bool ExecuteInternal(string filePath, out string? errorMessage)
    {
        errorMessage = string.Empty;
        // The download folder must already exist, or GetFiles throws.
        ClearOldDownloadFiles(filePath);

        var extractFolder = Path.Combine(workFolder, ExtractPath);

        // The extract folder is emptied first because ExtractToDirectory throws when a file it
        // would write already exists.
        if (Directory.Exists(extractFolder))
        {
            var dir = new DirectoryInfo(extractFolder);
            dir.Delete(true);
        }

        Directory.CreateDirectory(extractFolder);

        ZipFile.ExtractToDirectory(filePath, extractFolder);

        var dirInfo = new DirectoryInfo(extractFolder);
        var updateFiles = dirInfo.GetFiles("*" + InstallerExtension, SearchOption.AllDirectories);
        if (updateFiles.Length == 0)
        {
            errorMessage = $"No {InstallerExtension} file found. Aborting...";
            return false;
        }

        // If the package holds several installers, the first one the file system lists is used.
        var installerPath = updateFiles[0].FullName;

        if (OperatingSystem.IsWindows())
        {
            // Each check overwrites errorMessage, so on success it ends as the empty text set by
            // the key comparison.
            if (!WindowsSignatureValidator.IsDigitallySigned(installerPath, out errorMessage) ||
                !ISignatureValidator.IsCertificateKeyEqual(installerPath, CertificateKey, out errorMessage))
                return false;
        }

        var processStartInfo = new ProcessStartInfo()
        {
            FileName = installerPath,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        foreach (var argument in _installArgs.Where(argument => !string.IsNullOrWhiteSpace(argument)))
        {
            processStartInfo.ArgumentList.Add(argument);
        }

        // The record is written before the installer starts so it exists even if the install ends
        // this process. It stays in place if the start fails.
        SaveUpdateInfoFile();

        var proc = Process.Start(processStartInfo);
        if (proc == null)
        {
            errorMessage = "Failed to start the installation process. Aborting...";
            return false;
        }

        // Reading all output before waiting keeps the installer from blocking on a full output
        // pipe.
        proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        proc.Close();

        return true;
    }

    /// <summary>
    /// Deletes every file under the download folder except the package, which is matched by its
    /// exact full-path string.
    /// </summary>
    private void ClearOldDownloadFiles(string filePath)
    {
        var downloadFolder = Path.Combine(workFolder, DownloadPath);
        var dirInfo = new DirectoryInfo(downloadFolder);
        foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
        {
            if (file.FullName != filePath)
            {
                file.Delete();
            }
        }
    }

    /// <summary>
    /// In some cases it's necessary to clean the extracted files after successfully executing the Update.
    /// Since certain files may be locked, it's not safe to perform this cleaning automatically. 
    /// </summary>
    public void ClearOldExtractedFiles()
    {
        var extractFolder = Path.Combine(workFolder, ExtractPath);
        var dirInfo = new DirectoryInfo(extractFolder);
        if (!dirInfo.Exists) return;
        dirInfo.Delete(true);
    }

    /// <summary>
    /// Takes a folder name relative to the work folder and deletes it recursively. A missing folder
    /// is not an error.
    /// </summary>
    public void CleaFolder(string folderName)
    {
        var folderPath = Path.Combine(workFolder, folderName);
        var dirInfo = new DirectoryInfo(folderPath);
        if (!dirInfo.Exists) return;
        dirInfo.Delete(true);
    }
}
