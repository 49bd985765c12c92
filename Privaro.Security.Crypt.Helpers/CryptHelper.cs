using BCrypt.Net;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Privaro.Security.Crypt.Helpers
{
    // Helper de cryptage / decryptage côté serveur
    public class CryptHelper
    {
        // Methode à appeler coté serveur pour crypter un password
        public static string GetCryptSecurityData(string value, int workFactor = 12)
        {
            // des compléments d'information ici: https://security.stackexchange.com/questions/52489/how-much-is-too-much-for-bcrypts-work-factor
            string salt = BCrypt.Net.BCrypt.GenerateSalt(workFactor, 'a');
            return BCrypt.Net.BCrypt.HashPassword(value, salt);
        }


        // Methode pour verifier, coté serveur que le mot de passe passé en parametre est le même que celui encrypté
        public static Func<string, string, bool> VerifyPasswordMatchesHashPassword =
            (password, hashPassword) => hashPassword != null && BCrypt.Net.BCrypt.Verify(password, hashPassword);




        // methode qui crypte un string en byte[] avec un AesCryptoServiceProvider
        public static byte[] AesEncryptStringToBytes(string textToEncrypt, AesCryptoServiceProvider aesAlg)
        {
            // Create a encryptor to perform the stream transform.
            using ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            byte[] encrypted;
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(textToEncrypt);
                    }
                    encrypted = msEncrypt.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        // methode qui decrypte un byte[] en string avec un AesCryptoServiceProvider
        public static string AesDecryptStringFromBytes(byte[] cipherText, AesCryptoServiceProvider aesAlg)
        {

            // Declare the string used to hold the decrypted text.
            string plaintext = null;

            // Create a decrytor to perform the stream transform.
            using ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }

            return plaintext;
        }

        // methode encrypter un string en base 64
        public static string EncryptStringTobase64(string textToEncrypt, AesCryptoServiceProvider aesAlg)
        {
            return Convert.ToBase64String(AesEncryptStringToBytes(textToEncrypt, aesAlg));
        }


        // methode decrypter un string en base 64
        public static string DecryptStringFromBase64(string encryptedBase64, AesCryptoServiceProvider aesAlg)
        {
            var bytesArray = Convert.FromBase64String(encryptedBase64);
            return AesDecryptStringFromBytes(bytesArray, aesAlg);
        }


        // Methode de decryptage d'un byte[] vers un string
        public static string GetDecryptedString(byte[] dataCrypted, AesCryptoServiceProvider aesAlg)
        {
            if (dataCrypted == null)
            {
                return null;
            }
            return AesDecryptStringFromBytes(dataCrypted, aesAlg);
        }

        // Methode d'encryptage d'un string en byte[]
        public static byte[] GetEncryptedString(string data, AesCryptoServiceProvider aesAlg)
        {
            if (data != "")
            {
                return AesEncryptStringToBytes(data, aesAlg);
            }
            else return null;
        }

        public static bool VerifyBase64PasswordMatchesBytePassword(string passwordInBase64, byte[] password)
        {
            return Convert.FromBase64String(passwordInBase64).SequenceEqual(password);
        }

        public static byte[] GetRandomWidgetPassword(AesCryptoServiceProvider aesAlg)
        {
            var widgetPassword = Guid.NewGuid().ToString();
            return AesEncryptStringToBytes(widgetPassword, aesAlg);
        }


        /// <summary>
        /// Decrypt encrypted base64 string from key-file
        /// </summary>
        /// <param name="encryptedBase64">String in base64 </param>
        /// <param name="companyId">Id of company</param>
        /// <param name="usageName">"FTP" for instance</param>
        /// <param name="vaultPath">AppSettings.ECryptVaultPath</param>
        /// <returns>Initial string at the origin of encryptedBase64 param</returns>
        public string DecryptStringWithVault(string encryptedBase64, int companyId, string usageName, string vaultPath)
        {

            //We fetch disposable Aes provider from file and extract key from it
            using var aesProvider = GetVaultAesProvider(companyId, usageName, vaultPath);

            // The initialization-vector of this data stands before it
            var bytesArray = Convert.FromBase64String(encryptedBase64);
            aesProvider.IV = bytesArray.Take(16).ToArray();
            return AesDecryptStringFromBytes(bytesArray.Skip(16).ToArray(), aesProvider);
        }

        /// <summary>
        /// Encrypt chain of characters with eventual visibility on usage (FTP, PAYPAL, ISO15022...) 
        /// </summary>
        /// <param name="textToEncrypt">data to encrypt</param>
        /// <param name="companyId">Company related to future use of data</param>
        /// <param name="usageName">FTP, PAYPAL, ISO15022, etc...</param>
        /// <param name="vaultPath">Path of folders binded with companyId and usageName of future data decryption</param>
        /// <returns>Base 64 string of encrypted information</returns>
        public string EncryptStringWithVault(string textToEncrypt, int companyId, string usageName, string vaultPath)
        {
            //We fetch disposable Aes provider from file and extract key from it, with a new initialization-vector for each encryption
            using var aesProvider = GetVaultAesProvider(companyId, usageName, vaultPath);
            aesProvider.GenerateIV();

            // The initialization-vector stands before the encrypted data
            return Convert.ToBase64String(aesProvider.IV.Concat(AesEncryptStringToBytes(textToEncrypt, aesProvider)).ToArray());
        }


        /// <summary>
        /// Get Aes Provider from company folder and a particular usage (FTP, SOCIETE APP, etc...)
        /// </summary>
        /// <param name="companyId">Company id</param>
        /// <param name="usageName">FTP, SOCIETE_APP, SOCIETE_RPT, PAYPAL_CLIENT, etc...</param>
        /// <param name="vaultPath">AppSettings.ECryptVaultPath</param>
        /// <returns>Aes Provider </returns>
        public AesCryptoServiceProvider GetVaultAesProvider(int companyId, string usageName, string vaultPath)
        {

            // Création du répertoire du coffre si il n'existe pas
            Directory.CreateDirectory(vaultPath);

            // Construct the path of key-file that holds private-key and initialization-vector
            string filePath = Path.Combine(vaultPath, $"{companyId}_{usageName}");

            return ReadOrCreateKeyFile(filePath);
        }

        /// <summary>
        /// Create an AesCryptographic provider from file-key or create it and save it.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private AesCryptoServiceProvider ReadOrCreateKeyFile(string filePath)
        {
            // If file exists i read it and return provider
            if (File.Exists(filePath))
            {
                string keyBase64 = File.ReadAllText(filePath);
                int ivLengthInBase64 = 24;
                byte[] iv = Convert.FromBase64String(keyBase64.Substring(0, ivLengthInBase64));
                byte[] key = Convert.FromBase64String(keyBase64.Substring(ivLengthInBase64));

                // return provider filled with our key and iv
                return new AesCryptoServiceProvider { Key = key, IV = iv };
            }
            else
            {
                return CreateKeyFile(filePath);
            }
        }

        /// <summary>
        /// Create a key-file that holds private-key and initialization-vector
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private AesCryptoServiceProvider CreateKeyFile(string filePath)
        {
            var aesProvider = new AesCryptoServiceProvider();

            aesProvider.GenerateIV();
            aesProvider.GenerateKey();
            string key = Convert.ToBase64String(aesProvider.Key);
            string iv = Convert.ToBase64String(aesProvider.IV);
            File.WriteAllText(filePath, iv + key);

            return aesProvider;
        }
    }
}
