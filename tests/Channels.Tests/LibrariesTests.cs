using Privaro.Channels.Tools.Helpers;
using Privaro.Core.Helpers;
using Privaro.Core.Interfaces;
using Privaro.Core.Models;
using Privaro.Core.Wrappers;
using Privaro.Security.Crypt.Helpers;
using Xunit;

namespace Channels.Tests;

public class LibrariesTests
{
    [Fact]
    public void L1_Argon2_accepts_its_password_and_refuses_another()
    {
        var helper = new Argon2Helper();
        var hash = helper.HashPassword("s3cret");

        Assert.True(helper.VerifyPassword("s3cret", hash));
        Assert.False(helper.VerifyPassword("s3cret!", hash));
        // Two hashes of the same password differ, yet each verifies. The salt must therefore be
        // part of the stored hash.
        Assert.NotEqual(hash, helper.HashPassword("s3cret"));
    }

    [Fact]
    public void L2_AuthenticationHelper_bcrypt_accepts_its_password_and_refuses_another()
    {
        var hash = AuthenticationHelper.CalcPasswordHash("s3cret");

        // The "$2a$12$" prefix means bcrypt with cost 12. A null hash gives false instead of
        // throwing.
        Assert.StartsWith("$2a$12$", hash);
        Assert.True(AuthenticationHelper.VerifyPasswordHash("s3cret", hash));
        Assert.False(AuthenticationHelper.VerifyPasswordHash("S3cret", hash));
        Assert.False(AuthenticationHelper.VerifyPasswordHash("s3cret", null));
    }

    [Fact]
    public void L1_vault_key_file_decrypts_only_its_own_data()
    {
        var vault = TestEnvironment.NewFolder();
        var crypt = new CryptHelper();

        // The key file is named from the id and the name, here "1_FTP", in the vault folder. It is
        // created on first use and reused after that.
        var encrypted = crypt.EncryptStringWithVault("Hello vault", 1, "FTP", vault);

        Assert.True(File.Exists(Path.Combine(vault, "1_FTP")));
        var again = crypt.EncryptStringWithVault("Hello vault", 1, "FTP", vault);
        // Encrypting the same text twice gives different output, yet both results decrypt.
        Assert.NotEqual(encrypted, again);
        Assert.Equal("Hello vault", crypt.DecryptStringWithVault(again, 1, "FTP", vault));
        // A new CryptHelper can decrypt, so the key lives in the file and not in the instance.
        Assert.Equal("Hello vault", new CryptHelper().DecryptStringWithVault(encrypted, 1, "FTP", vault));
        // Id 2 uses a different key file. Decryption either throws a CryptographicException or
        // yields other text.
        var otherKey = Record.Exception(() => Assert.NotEqual("Hello vault", crypt.DecryptStringWithVault(encrypted, 2, "FTP", vault)));
        Assert.True(otherKey == null || otherKey is System.Security.Cryptography.CryptographicException);
    }

    [Fact]
    public void L1_sha256_of_a_file_and_a_missing_file()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "abc.txt");
        File.WriteAllText(file, "abc");

        // WriteAllText writes UTF-8 without a byte order mark, so the file is exactly the three
        // bytes "abc". The hash comes back as upper-case hex without separators.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", new HashHelper().GetSha256HashFromFilePath(file));
        Assert.Throws<FileNotFoundException>(() => new HashHelper().GetSha256HashFromFilePath(file + ".missing"));
    }

    private class QueueItem : IQueueItem<string>
    {
        public string Item { get; set; }
        public Action<string> Callback { get; set; }
    }

    [Fact]
    public void L3_queue_refuses_a_waiting_duplicate_and_honours_the_concurrency_limit()
    {
        var running = 0;
        var maxRunning = 0;
        var done = new List<string>();
        using var release = new ManualResetEventSlim();
        Action<string> callback = item =>
        {
            var now = Interlocked.Increment(ref running);
            lock (done) { maxRunning = Math.Max(maxRunning, now); }
            release.Wait(5000);
            Thread.Sleep(50);
            Interlocked.Decrement(ref running);
            lock (done) { done.Add(item); }
        };
        var options = new ConcurrentQueueOptions<QueueItem>
        {
            MaxConcurrentRunning = 2,
            EnqueueExistsPredicate = (queue, waiting, added) => waiting.Item == added.Item
        };

        using (var queue = new AutoConcurrentQueueWrapper<QueueItem, string>(options))
        {
            queue.Enqueue(new QueueItem { Item = "a", Callback = callback });
            queue.Enqueue(new QueueItem { Item = "b", Callback = callback });
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref running) == 2, 5000));
            // The consumer takes "c" and waits for a free slot; "d" waits in the queue.
            queue.Enqueue(new QueueItem { Item = "c", Callback = callback });
            // An empty count means the consumer has taken "c" out of the queue, so "d" is the only
            // item left to compare against.
            Assert.True(SpinWait.SpinUntil(() => queue.Count() == 0, 5000));
            queue.Enqueue(new QueueItem { Item = "d", Callback = callback });
            // The second "d" is refused because the first one is still waiting.
            queue.Enqueue(new QueueItem { Item = "d", Callback = callback });
            Assert.Equal(1, queue.Count());
            Assert.True(queue.Exists("d"));
            release.Set();
            SpinWait.SpinUntil(() => { lock (done) { return done.Count == 4; } }, 5000);
        }

        Assert.Equal(new[] { "a", "b", "c", "d" }, done.OrderBy(x => x));
        // The limit of 2 held: three callbacks never ran at once.
        Assert.Equal(2, maxRunning);
    }

    [Fact]
    public void L3_dispose_waits_for_running_callbacks()
    {
        var started = new ManualResetEventSlim();
        var finished = false;
        // Default options are enough here, since only Dispose is under test.
        var queue = new AutoConcurrentQueueWrapper<QueueItem, string>();
        queue.Enqueue(new QueueItem { Item = "slow", Callback = _ => { started.Set(); Thread.Sleep(300); finished = true; } });
        Assert.True(started.Wait(5000));

        // Dispose blocks until the running callback returns, so finished is already set when it
        // comes back.
        queue.Dispose();

        Assert.True(finished);
    }

    [Fact]
    public void L3_FromUnixTime_and_CheckNull()
    {
        // The date the method is called on is ignored. The result is 86400 seconds, or one day,
        // after the Unix epoch, in UTC.
        var date = DateTime.Now.FromUnixTime(86400);
        Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), date);
        Assert.Equal(DateTimeKind.Utc, date.Kind);

        Assert.Equal("x", NullHelper.CheckNull("x"));
        Assert.Throws<ArgumentNullException>(() => NullHelper.CheckNull<object>(null));
    }

    [Fact]
    public void DateHelper_reads_back_what_it_writes()
    {
        var helper = new DateHelper();
        var date = new DateTime(2024, 5, 1, 10, 20, 30, DateTimeKind.Utc).AddTicks(1234567);

        var text = helper.FormatToExtendedIsoString(date);

        // The text has seven fractional digits and a trailing Z. Parsing it back keeps every tick
        // and the UTC kind.
        Assert.Equal("2024-05-01T10:20:30.1234567Z", text);
        Assert.Equal(date, helper.ParseExtendedIsoDateTime(text));
        Assert.Equal(DateTimeKind.Utc, helper.ParseExtendedIsoDateTime(text).Kind);
    }
}
