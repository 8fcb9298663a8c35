/*
 * Runs LinuxLiveUpdate.Update against real gpg and real system paths. Each test gets a uniquely
 * named package folder under /etc/torrelio-packages and places an inline-signed script there as
 * torrelio-package.sig. Trust is decided by exporting one signer's public key to
 * /usr/share/keyrings/torrelio.public. Dispose stops the gpg agents of every home, removes the
 * package folder, the key files and any parent folders left empty, and then deletes the temp
 * folder.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace lorviNia.LiveUpdate.Tests;

/// <summary>
/// Runs as root inside stubs/systemd/with-stub: the updater reads fixed paths under /etc and /usr/share.
/// </summary>
[Collection("Linux system files")]
public class LinuxLiveUpdateTests : IDisposable
{
    private const string KeyFile = "/usr/share/keyrings/torrelio.public";
    /// <summary>
    /// On Linux, CommonApplicationData resolves to /usr/share, so this is the file that
    /// AppDataHelper.GetAppDatakey reads.
    /// </summary>
    private const string AppDataKeyFile = "/usr/share/lorviNia/appdata.key";

    // Made outside .NET by the README's openssl recipe with the key "test-appdata-key".
    private const string AppDataKey = "test-appdata-key\n";
    /// <summary>
    /// Each value is Base64 of an IV plus ciphertext, the layout that CriptographyHelper.Decrypt
    /// expects. AppDataKey's trailing newline is trimmed away before it is used as the key.
    /// </summary>
    private const string EncryptedUser = "3RJqqcXO/jIc3I0/xxVNeoaoU2vifW1LHi1ufo/AJ0k=";
    private const string EncryptedPassword = "u+7jHKPcvFEpNCxOklAT8yNzpuaSY5c4A0+0lKLWwsk=";

    /// <summary>
    /// Eight hex digits of a new GUID keep package folders apart, e.g. liveupdate-test-3f9a1c2e.
    /// </summary>
    private readonly string _package = "liveupdate-test-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Holds the gpg homes, the unsigned script and the file the script writes. xUnit builds a new
    /// instance, and so a new folder, for each test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("liveupdate-linux-").FullName;
    private string PackageFolder => Path.Combine("/etc/torrelio-packages", _package);
    private readonly string _trustedSigner;
    private string Output => Path.Combine(_folder, "script-output.txt");

    public LinuxLiveUpdateTests()
    {
        // The updater's gpg holds no key of its own: only torrelio.public can vouch for a script.
        Environment.SetEnvironmentVariable("GNUPGHOME", NewGnupgHome("updater"));
        // The trusted key is generated here but not exported. Tests call Trust only when the
        // updater should accept it.
        _trustedSigner = NewSigner("trusted");
        Directory.CreateDirectory(PackageFolder);
    }

    public void Dispose()
    {
        // Every subdirectory is a gpg home. gpgconf stops the agent each home started before the
        // folders are deleted.
        foreach (var home in Directory.GetDirectories(_folder))
        {
            Process.Start("gpgconf", ["--homedir", home, "--kill", "all"]).WaitForExit();
        }

        Directory.Delete(PackageFolder, true);
        File.Delete(KeyFile);
        File.Delete(KeyFile + "~");
        // Parent folders go only when empty, so entries that others put there survive.
        if (File.Exists(AppDataKeyFile)) File.Delete(AppDataKeyFile);
        DeleteIfEmpty(Path.GetDirectoryName(AppDataKeyFile)!);
        DeleteIfEmpty(Path.GetDirectoryName(PackageFolder)!);
        Directory.Delete(_folder, true);
    }

    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    private string NewGnupgHome(string name)
    {
        var home = Path.Combine(_folder, name);
        // gpg warns about a home others can read, so the home is created owner-only.
        Directory.CreateDirectory(home, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return home;
    }

    private string NewSigner(string name)
    {
        var home = NewGnupgHome(name);
        // Creates an ed25519 key that can only sign and never expires, protected by the empty
        // passphrase that Gpg passes.
        Gpg(home, "--quick-gen-key", $"{name} <{name}@test>", "ed25519", "sign", "never");
        return home;
    }

    private static void Gpg(string home, params string[] args)
    {
        var startInfo = new ProcessStartInfo("gpg") { RedirectStandardError = true };
        // --batch, --yes and an empty passphrase stop gpg from prompting, and let it overwrite an
        // earlier signature or exported key.
        foreach (var arg in (string[])["--homedir", home, "--batch", "--yes", "--passphrase", "", .. args]) startInfo.ArgumentList.Add(arg);
        using var gpg = Process.Start(startInfo)!;
        // stderr is read to the end before WaitForExit, so a full pipe cannot stall gpg. The text
        // becomes the assertion message if gpg fails.
        var error = gpg.StandardError.ReadToEnd();
        gpg.WaitForExit();
        Assert.True(gpg.ExitCode == 0, error);
    }

    /// <summary>Signs the script with the signer's key and puts it where the updater looks for it.</summary>
    private void SignScript(string signer, string body)
    {
        var script = Path.Combine(_folder, "script.sh");
        File.WriteAllText(script, "#!/bin/sh\n" + body + "\n");
        // --sign embeds the script inside the .sig, so that file alone carries the script body to
        // the updater.
        Gpg(signer, "--output", Path.Combine(PackageFolder, "torrelio-package.sig"), "--sign", script);
    }

    /// <summary>
    /// The export overwrites KeyFile, so the latest Trust call decides which signer is accepted.
    /// </summary>
    private static void Trust(string signer) => Gpg(signer, "--output", KeyFile, "--export");

    private static IConfiguration Configuration(Dictionary<string, string?> settings) =>
        new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

    [Fact]
    public void UpdateRunsTheScriptSignedByTheTrustedKey()
    {
        Trust(_trustedSigner);
        SignScript(_trustedSigner, $"echo \"$@\" > '{Output}'");

        LinuxLiveUpdate.Update(Configuration([]), _package);

        // The script receives "install <package>", and echo records it with a trailing newline.
        Assert.Equal($"install {_package}\n", File.ReadAllText(Output));
    }

    [Fact]
    public void UpdateRefusesAnUntrustedOrFailingScriptAndAMissingKey()
    {
        SignScript(_trustedSigner, $"touch '{Output}'");
        // No Trust call has been made yet, so KeyFile does not exist.
        Assert.Contains("signing key is missing", Assert.Throws<Exception>(() => LinuxLiveUpdate.Update(Configuration([]), _package)).Message);

        Trust(_trustedSigner);
        // The key of a new signer is not in torrelio.public. The script must not run, which the
        // missing output file confirms.
        SignScript(NewSigner("other"), $"touch '{Output}'");
        Assert.Contains("invalid signature", Assert.Throws<Exception>(() => LinuxLiveUpdate.Update(Configuration([]), _package)).Message);
        Assert.False(File.Exists(Output));

        // The script sleeps 11 seconds and then exits with 3. The message must still carry that
        // code.
        SignScript(_trustedSigner, "sleep 11\nexit 3");
        Assert.Contains("Update script failed. Error code: 3", Assert.Throws<Exception>(() => LinuxLiveUpdate.Update(Configuration([]), _package)).Message);
    }

    [Fact]
    public void UpdateGoesThroughTheProxyWithDecryptedCredentialsOrThroughTheGateway()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppDataKeyFile)!);
        File.WriteAllText(AppDataKeyFile, AppDataKey);
        Trust(_trustedSigner);
        SignScript(_trustedSigner, $"echo \"$http_proxy $https_proxy\" > '{Output}'");
        var settings = new Dictionary<string, string?>
        {
            ["ProxySettings:IsEnabled"] = "true",
            ["ProxySettings:Host"] = "::1",
            ["ProxySettings:Port"] = "3128",
            ["ProxySettings:Username"] = EncryptedUser,
            ["ProxySettings:Password"] = EncryptedPassword
        };

        LinuxLiveUpdate.Update(Configuration(settings), _package);
        // Both proxy variables get an http URL: the decrypted credentials with @ percent-encoded
        // as %40, and the IPv6 host in brackets.
        Assert.Equal("http://user:p%40ss@[::1]:3128 http://user:p%40ss@[::1]:3128\n", File.ReadAllText(Output));

        settings["GatewaySettings:IsEnabled"] = "true";
        settings["GatewaySettings:Host"] = "gateway.test";
        settings["GatewaySettings:Port"] = "8080";
        // With both enabled, the gateway wins over the proxy and no credentials appear.
        LinuxLiveUpdate.Update(Configuration(settings), _package);
        Assert.Equal("http://gateway.test:8080 http://gateway.test:8080\n", File.ReadAllText(Output));
    }
}
