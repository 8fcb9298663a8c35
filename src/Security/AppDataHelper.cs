/*
 * Loads the app-data key from the shared lorviNia/appdata.key file and trims whitespace, such as a
 * trailing newline.
 */
namespace lorviNia.Security;

public static class AppDataHelper
{
    public static string GetAppDatakey()
    {
        var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "lorviNia", "appdata.key");
        return File.ReadAllText(keyPath).Trim();
    }
}
