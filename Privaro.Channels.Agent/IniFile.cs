/*
 * Wraps the Win32 private-profile functions to read, write and delete keys in one INI file, whose
 * path is given at construction. Writing a null value deletes a key, and writing a null key
 * deletes a whole section.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Privaro.Channels.Agent
{
    public class IniFile
    {
        /// <summary>
        /// Default that Read returns when a key is absent, which lets KeyExists tell a missing key
        /// from a present one.
        /// </summary>
        public const string ND = "N/D";

        private string filePath;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(string section, string key, string value, string file);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string Key, string defaultValue, StringBuilder returnedValue, int size, string file);

        public IniFile(string iniPath)
        {
            filePath = iniPath;
        }

        public string Read(string section, string key)
        {
            // The buffer holds 255 characters including the terminator, so longer values come back
            // truncated.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, ND, temp, 255, filePath);
            return temp.ToString();
        }

        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        public void DeleteKey(string section, string key)
        {
            Write(section, key, null);
        }

        public void DeleteSection(string section)
        {
            Write(section, null, null);
        }

        public bool KeyExists(string section, string key)
        {
            string value = Read(section, key);
            // A key whose stored value is empty or the literal N/D is reported as missing.
            return value.Length > 0 && value != ND;
        }
    }
}
