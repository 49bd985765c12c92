// Stand-in for the Windows host's machine state: the folder shared by every process on this
// machine that the other stand-ins keep their files in ($WINDOWS_STANDIN_DIR, default
// windows-standin in the temp folder).
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace WindowsStandIn
{
    public static class StandInFolder
    {
        public static string Path
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
                if (string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "windows-standin");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string File(string name) => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// The named folder inside the stand-in folder, created when missing.
        /// </summary>
        public static string Folder(string name)
        {
            var folder = File(name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs the action while holding an exclusive lock on name.lock, so that processes sharing
        /// the folder do not interleave a read and a write of the same file.
        /// </summary>
        public static T Locked<T>(string name, Func<T> action)
        {
            for (var attempt = 0; ; attempt++)
            {
                FileStream lockFile;
                try
                {
                    lockFile = new FileStream(File(name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(25);
                    continue;
                }

                using (lockFile)
                {
                    return action();
                }
            }
        }
    
        /// <summary>
        /// Runs the action on the state kept as JSON in the named file (a new state when there is
        /// none yet) under the file's lock, and writes the state back when asked.
        /// </summary>
        public static T UseJson<TState, T>(string name, bool write, Func<TState, T> action) where TState : new()
        {
            return Locked(name, () =>
            {
                var file = File(name);
                var state = System.IO.File.Exists(file) ? JsonSerializer.Deserialize<TState>(System.IO.File.ReadAllText(file)) : new TState();
                var result = action(state);
                if (write)
                {
                    System.IO.File.WriteAllText(file, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
                }
                return result;
            });
        }
    }
}
