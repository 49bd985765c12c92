// Stand-in tool for the installer's secret-key step: prints base64(Protect(ASCII(secret))) under
// this machine's stand-in DPAPI key, the form appsettings.json's SecretKey takes.
using System;
using System.Security.Cryptography;
using System.Text;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Protect <secret>");
    return 1;
}

Console.WriteLine(Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(args[0]), null, DataProtectionScope.LocalMachine)));
return 0;
