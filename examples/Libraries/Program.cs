// The library jobs L1-L3 on input made here: hashes, a vault, a file's SHA-256, the queue wrapper,
// FromUnixTime and CheckNull.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Privaro.Channels.Tools.Helpers;
using Privaro.Core.Helpers;
using Privaro.Core.Interfaces;
using Privaro.Core.Models;
using Privaro.Core.Wrappers;
using Privaro.Security.Crypt.Helpers;

var argon2 = new Argon2Helper();
var argonHash = argon2.HashPassword("s3cret");
Console.WriteLine($"Argon2 hash: {argonHash}");
Console.WriteLine($"Argon2 verify 's3cret': {argon2.VerifyPassword("s3cret", argonHash)}, 'wrong': {argon2.VerifyPassword("wrong", argonHash)}");

var bcryptHash = AuthenticationHelper.CalcPasswordHash("s3cret");
Console.WriteLine($"BCrypt hash: {bcryptHash}");
Console.WriteLine($"BCrypt verify 's3cret': {AuthenticationHelper.VerifyPasswordHash("s3cret", bcryptHash)}, 'wrong': {AuthenticationHelper.VerifyPasswordHash("wrong", bcryptHash)}");

var work = Directory.CreateTempSubdirectory("libraries-example").FullName;
var crypt = new CryptHelper();
var encrypted = crypt.EncryptStringWithVault("Hello vault", 1, "FTP", Path.Combine(work, "vault"));
Console.WriteLine($"Vault encrypted: {encrypted}");
Console.WriteLine($"Vault decrypted: {crypt.DecryptStringWithVault(encrypted, 1, "FTP", Path.Combine(work, "vault"))}");

var file = Path.Combine(work, "sample.txt");
File.WriteAllText(file, "abc");
Console.WriteLine($"SHA-256 of 'abc': {new HashHelper().GetSha256HashFromFilePath(file)}");

var done = new List<string>();
var options = new ConcurrentQueueOptions<QueueItem>
{
    MaxConcurrentRunning = 2,
    EnqueueExistsPredicate = (queue, waiting, added) => waiting.Item == added.Item
};
using (var queue = new AutoConcurrentQueueWrapper<QueueItem, string>(options))
{
    Action<string> callback = item => { Thread.Sleep(200); lock (done) { done.Add(item); } };
    foreach (var item in new[] { "a", "b", "c", "c", "d" })
    {
        queue.Enqueue(new QueueItem { Item = item, Callback = callback });
    }
    // Dispose drops what still waits and waits for the running callbacks, so let the queue drain.
    while (queue.Count() > 0)
    {
        Thread.Sleep(50);
    }
}
Console.WriteLine($"Queue processed (the second c refused while the first waited): {string.Join(", ", done.OrderBy(x => x))}");

Console.WriteLine($"FromUnixTime(86400): {DateTime.MinValue.FromUnixTime(86400):u}");
Console.WriteLine($"CheckNull(\"value\"): {NullHelper.CheckNull("value")}");
try
{
    NullHelper.CheckNull<string>(null);
}
catch (ArgumentNullException ex)
{
    Console.WriteLine($"CheckNull(null): {ex.GetType().Name}");
}
Directory.Delete(work, true);

class QueueItem : IQueueItem<string>
{
    public string Item { get; set; }
    public Action<string> Callback { get; set; }
}
