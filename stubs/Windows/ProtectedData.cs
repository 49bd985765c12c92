// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData): real AES-GCM encryption
// under a machine key kept in machine.key in the stand-in folder. Data protected on another machine
// (or not protected at all) fails to unprotect.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static byte[] MachineKey()
        {
            return WindowsStandIn.StandInFolder.Locked("machine.key", () =>
            {
                var keyFile = WindowsStandIn.StandInFolder.File("machine.key");
                if (!File.Exists(keyFile))
                {
                    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
                }
                return File.ReadAllBytes(keyFile);
            });
        }

        /// <summary>
        /// The scope argument is ignored and every caller shares one machine key, whereas DPAPI's
        /// CurrentUser scope ties data to the user's logon.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var cipher = new byte[userData.Length];
            var tag = new byte[TagSize];
            using (var aes = new AesGcm(MachineKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            }

            var result = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(result, 0);
            tag.CopyTo(result, NonceSize);
            cipher.CopyTo(result, NonceSize + TagSize);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is invalid.");
            }

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(MachineKey(), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            }
            return plain;
        }
    }
}
