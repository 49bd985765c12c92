// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey, which throw on
// Linux): internal copies linked as source into the projects that call them. Values are kept in
// registry.json in the stand-in folder, shared by every process; key names are case-insensitive.
// Windows semantics: a missing key gives null, a missing value the default, DeleteValue of a
// missing value throws when asked to, a DWord set from a numeric string is stored as a number.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        private const string FileName = "registry.json";

        /// <summary>
        /// Keys by full name (hive\path), each a map of value name to {Kind, Value}; both
        /// case-insensitive, as the deserializer fills them through these constructors.
        /// </summary>
        internal sealed class Keys : Dictionary<string, Values>
        {
            public Keys() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        internal sealed class Values : Dictionary<string, JsonElement>
        {
            public Values() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        internal static T Use<T>(bool write, Func<Keys, T> action) => WindowsStandIn.StandInFolder.UseJson(FileName, write, action);

        internal static string Normalize(string keyName)
        {
            return keyName.Trim('\\').Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase);
        }

        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Use(false, keys =>
            {
                if (!keys.TryGetValue(Normalize(keyName), out var values))
                {
                    return null;
                }
                return values.TryGetValue(valueName ?? string.Empty, out var value) ? RegistryKey.FromJson(value) : defaultValue;
            });
        }
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string name;
        private readonly bool writable;

        private RegistryKey(string name, bool writable)
        {
            this.name = name;
            this.writable = writable;
        }

        public string Name => name;

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            var hive = hKey switch
            {
                RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
                RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
                RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
                RegistryHive.Users => "HKEY_USERS",
                RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
                _ => throw new ArgumentException("Unknown hive", nameof(hKey))
            };
            return new RegistryKey(hive, true);
        }

        private string Child(string subKey) => Registry.Normalize(name + "\\" + subKey.Trim('\\'));

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            var child = Child(name);
            return Registry.Use(false, keys => keys.ContainsKey(child)) ? new RegistryKey(child, writable) : null;
        }

        /// <summary>
        /// This never checks that this key is writable, unlike the registry, which throws
        /// UnauthorizedAccessException when creating a subkey under a read-only key.
        /// </summary>
        public RegistryKey CreateSubKey(string subkey, bool writable)
        {
            var child = Child(subkey);
            Registry.Use(true, keys => keys.TryAdd(child, new Registry.Values()));
            return new RegistryKey(child, writable);
        }

        public object GetValue(string name)
        {
            return Registry.Use(false, keys =>
                keys.TryGetValue(this.name, out var values) && values.TryGetValue(name ?? string.Empty, out var value) ? FromJson(value) : null);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            EnsureWritable();
            // Kinds other than DWord and QWord are stored as Convert.ToString text, so a
            // MultiString array comes back as its type name instead of the array Windows keeps. A
            // value that will not convert throws FormatException, InvalidCastException or
            // OverflowException here, where Windows throws ArgumentException.
            object stored = valueKind switch
            {
                RegistryValueKind.DWord => Convert.ToInt32(value),
                RegistryValueKind.QWord => Convert.ToInt64(value),
                _ => Convert.ToString(value)
            };
            var element = JsonSerializer.SerializeToElement(new Dictionary<string, object> { ["Kind"] = valueKind.ToString(), ["Value"] = stored });
            Registry.Use(true, keys =>
            {
                if (!keys.TryGetValue(this.name, out var values))
                {
                    keys[this.name] = values = new Registry.Values();
                }
                values[name ?? string.Empty] = element;
                return true;
            });
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            EnsureWritable();
            var removed = Registry.Use(true, keys => keys.TryGetValue(this.name, out var values) && values.Remove(name ?? string.Empty));
            if (!removed && throwOnMissingValue)
            {
                throw new ArgumentException("No value exists with that name.", nameof(name));
            }
        }

        private void EnsureWritable()
        {
            if (!writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
        }

        internal static object FromJson(JsonElement value)
        {
            var data = value.GetProperty("Value");
            return value.GetProperty("Kind").GetString() switch
            {
                nameof(RegistryValueKind.DWord) => data.GetInt32(),
                nameof(RegistryValueKind.QWord) => data.GetInt64(),
                _ => data.GetString()
            };
        }

        public void Dispose()
        {
        }
    }
}
