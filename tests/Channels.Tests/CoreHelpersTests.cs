extern alias standin;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Privaro.Channels.Agent.Core.Compat;
using Privaro.Channels.Agent.Core.Helpers;
using Privaro.Channels.Agent.Core.Settings;
using Xunit;

namespace Channels.Tests;

public class CoreHelpersTests
{
    /// <summary>
    /// Paths are built for the given domain and user, so the per-user folders below are
    /// predictable.
    /// </summary>
    private static PathsHelper Paths(string domain = "corp", string user = "alice") =>
        new PathsHelper(new FileSystem(), new UserSettings { DomainName = domain, UserName = user });

    private static SharedFileHelper FileHelper() => new SharedFileHelper(new FileSystem(), NullLogger<SharedFileHelper>.Instance);

    [Fact]
    public void PathsHelper_picks_the_folder_by_extension_and_splits_per_user_folders()
    {
        var paths = Paths();
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privaro", "Channels Agent");

        // The extension is matched regardless of case. Executables go to the program files folder
        // rather than the shared data folder.
        Assert.Equal(Path.Combine(data, "Xml"), paths.GetFolder(".XML"));
        Assert.Equal(Path.Combine(data, "Images"), paths.GetFolder(".jpeg"));
        Assert.Equal(Path.Combine(data, "Scripts"), paths.GetFolder(".ps1"));
        Assert.Equal(paths.ProgramFilesFolderPath(), paths.GetFolder(".exe"));
        // Per-user folders use the domain upper-cased and the user name as given.
        Assert.Equal(Path.Combine(data, "Cache", "CORP", "alice"), paths.CacheFolderPath());
        Assert.Equal(Path.Combine(data, "SaveLogs", "CORP", "alice"), paths.SaveLogsFolderPath());
        Assert.Equal(Path.Combine(data, "Backup", "CORP", "alice", "WallpaperProfile.json"), paths.WallpaperBackupFilePath());
        // The CSP backup is shared by all users, so it has no domain or user part.
        Assert.Equal(Path.Combine(data, "Backup", "GlobalConfigBackup.ini"), paths.CspBackupFilePath());
        Assert.Equal(Path.Combine(data, "appsettings.json"), paths.AppSettingsPath());
    }

    [Fact]
    public void PathsHelper_file_name_from_a_uri()
    {
        var paths = Paths();

        // The query string is dropped from the name.
        Assert.Equal("image.png", paths.GetFileNameFromUri("http://127.0.0.1/resources/image.png?x=1", "12"));
        // A URI without an extension gives "img_" followed by the second argument.
        Assert.Equal("img_12", paths.GetFileNameFromUri("http://127.0.0.1/resources/img", "12"));
    }

    [Fact]
    public void SharedFileHelper_never_overwrites_and_deletes_if_exists()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "a.bin");
        var helper = FileHelper();

        helper.WriteFileContent(file, new byte[] { 1 });
        // The second write is ignored because the file already exists.
        helper.WriteFileContent(file, new byte[] { 2 });

        Assert.Equal(new byte[] { 1 }, helper.ReadFileContent(file));
        Assert.True(helper.DeleteFileIfExists(file));
        Assert.False(File.Exists(file));
        // Deleting a file that is already gone still reports true. Reading it then gives an empty
        // array, not an exception.
        Assert.True(helper.DeleteFileIfExists(file));
        Assert.Empty(helper.ReadFileContent(file));
    }

    [Fact]
    public void SharedFileHelper_purges_files_older_than_30_days_only()
    {
        var folder = TestEnvironment.NewFolder();
        var old = Path.Combine(folder, "old.jpg");
        var recent = Path.Combine(folder, "recent.jpg");
        File.WriteAllText(old, "x");
        File.WriteAllText(recent, "x");
        // Ages of 31 and 29 days sit on either side of the 30-day cutoff, which is measured on the
        // last write time.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));

        FileHelper().DeleteOldFiles(folder, "Images");

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public void JsonHelper_gives_the_default_for_a_missing_or_unreadable_file()
    {
        var folder = TestEnvironment.NewFolder();
        var helper = new JsonHelper(FileHelper(), NullLogger<JsonHelper>.Instance);
        File.WriteAllText(Path.Combine(folder, "good.json"), "{\"Id\":5}");
        File.WriteAllText(Path.Combine(folder, "bad.json"), "{not json");

        Assert.Equal(5, helper.ReadJsonFile<Privaro.Channels.Agent.Core.Models.Message>(Path.Combine(folder, "good.json")).Id);
        // An unparsable file and a missing one both give null rather than throwing.
        Assert.Null(helper.ReadJsonFile<Privaro.Channels.Agent.Core.Models.Message>(Path.Combine(folder, "bad.json")));
        Assert.Null(helper.ReadJsonFile<Privaro.Channels.Agent.Core.Models.Message>(Path.Combine(folder, "missing.json")));
    }

    [Fact]
    public void SecurityHelper_decrypts_a_protected_key_and_refuses_a_bad_one()
    {
        var helper = new SecurityHelper(NullLogger<SecurityHelper>.Instance);
        // The key is prepared the way the helper expects it: protected at machine scope,
        // base64-encoded, then passed as ASCII bytes.
        var secretKey = Convert.ToBase64String(standin::System.Security.Cryptography.ProtectedData.Protect(Encoding.ASCII.GetBytes("my-signing-key"), null, standin::System.Security.Cryptography.DataProtectionScope.LocalMachine));

        Assert.Equal("my-signing-key", Encoding.ASCII.GetString(helper.DecryptSecretKey(Encoding.ASCII.GetBytes(secretKey))));
        // Sixty-four zero bytes are valid base64 but fail to decrypt. Text that is not base64
        // fails earlier, with a FormatException.
        Assert.ThrowsAny<CryptographicException>(() => helper.DecryptSecretKey(Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[64]))));
        Assert.Throws<FormatException>(() => helper.DecryptSecretKey(Encoding.ASCII.GetBytes("not base64!")));
        Assert.Throws<ArgumentNullException>(() => helper.DecryptSecretKey(null));
    }

    /// <summary>
    /// Each instance points the cache at its own new file, so tests never share entries.
    /// </summary>
    private class TempUpnCache : UserPrincipalNameCacheHelper
    {
        public readonly string File = Path.Combine(TestEnvironment.NewFolder(), "upn.json");
        public override string GetCacheFilename() => File;
    }

    [Fact]
    public void UserPrincipalNameCache_set_then_get_and_an_expired_entry_is_dropped()
    {
        var cache = new TempUpnCache();

        // Domain and user are trimmed and compared regardless of case, and the UPN is stored
        // lower-cased. A second Set for the same identity returns false and keeps the first value.
        Assert.True(cache.Set(" CORP ", "Alice", "Alice@Corp.example"));
        Assert.False(cache.Set("corp", "alice", "other@corp.example"));
        Assert.Equal("alice@corp.example", cache.Get("corp", "ALICE"));
        Assert.Null(cache.Get("corp", "bob"));
        // The file holds no plain user name, because its content is written encrypted.
        Assert.DoesNotContain("alice", Encoding.ASCII.GetString(File.ReadAllBytes(cache.File)));
        // Non-ASCII names are stored and found again.
        Assert.True(cache.Set("corp", "José", "josé@corp.example"));
        Assert.Equal("josé@corp.example", cache.Get("corp", "josé"));

        // The entry is written with the cache's own encryption so it reads like a real one. At
        // nine days old it has expired, so Get returns null and removes the file.
        var expired = new[] { new UserUpnData { Identifier = @"corp\alice", UPN = "alice@corp.example", FirstUsed = DateTime.UtcNow.AddDays(-9) } };
        File.WriteAllBytes(cache.File, cache.CypherCacheContent(JsonConvert.SerializeObject(expired)));

        Assert.Null(cache.Get("corp", "alice"));
        Assert.False(File.Exists(cache.File));
    }

    private class FakeEnvironment : IEnvironmentHelper
    {
        public bool UserInteractive { get; set; }
        public string UserName => "Alice";
        public string UserDomainName => "CORP";
    }

    [Fact]
    public void SessionHelper_reads_the_environment_when_interactive_and_the_session_otherwise()
    {
        var environment = new FakeEnvironment { UserInteractive = true };
        // When interactive, names come from IEnvironmentHelper. Otherwise they come from the
        // session, which for this test process matches Environment.
        var session = new SessionHelper(new SessionWin32(new TempUpnCache(), environment), environment, NullLogger<SessionHelper>.Instance);

        Assert.Equal("Alice", session.GetUserName());
        Assert.Equal("CORP", session.GetDomainName());

        environment.UserInteractive = false;
        Assert.Equal(Environment.UserName, session.GetUserName());
        Assert.Equal(Environment.UserDomainName, session.GetDomainName());
        // No UPN is found, because the fresh cache file holds no entry.
        Assert.Null(session.GetUserPrincipalName());
        Assert.Equal(new[] { session.GetActiveSessionId() }, session.GetActiveSessionsList().Select(s => s.Id));
    }
}
