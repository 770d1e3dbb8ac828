using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// Tests share the registry, the process list and static caches of the libraries: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a call in a new AppDomain, where the libraries' per-process caches start empty.
    /// The call must capture nothing, so that it can cross into the domain.
    /// </summary>
    public class Isolated : MarshalByRefObject
    {
        public static string Run(Func<string, string> call, string argument)
        {
            AppDomain domain = AppDomain.CreateDomain("isolated", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Isolated runner = (Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName);
                return runner.Invoke(call, argument);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public string Invoke(Func<string, string> call, string argument)
        {
            return call(argument);
        }
    }

    /// <summary>
    /// Creates HKLM keys for a test and deletes, on Dispose, each topmost key that did not exist before.
    /// The keys named on construction are set aside for the test (the machine may have its own) and put back on Dispose.
    /// </summary>
    public class ScratchRegistry : IDisposable
    {
        private readonly List<string> created = new List<string>();
        private readonly List<Action> putBack = new List<Action>();

        public ScratchRegistry(params string[] setAside)
        {
            foreach (string path in setAside)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        Save(key, path);
                    }
                }
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
        }

        private void Save(RegistryKey key, string path)
        {
            putBack.Add(() => Registry.LocalMachine.CreateSubKey(path).Close());
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name);
                RegistryValueKind kind = key.GetValueKind(name);
                putBack.Add(() =>
                {
                    using (RegistryKey restored = Registry.LocalMachine.CreateSubKey(path))
                    {
                        restored.SetValue(name, value, kind);
                    }
                });
            }
            foreach (string subKey in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(subKey))
                {
                    Save(child, path + "\\" + subKey);
                }
            }
        }

        public RegistryKey Create(string path)
        {
            string probe = "";
            foreach (string part in path.Split('\\'))
            {
                probe = probe.Length == 0 ? part : probe + "\\" + part;
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(probe))
                {
                    if (existing == null)
                    {
                        created.Add(probe);
                        break;
                    }
                }
            }
            return Registry.LocalMachine.CreateSubKey(path);
        }

        public void Dispose()
        {
            foreach (string key in created)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            putBack.ForEach(restore => restore());
        }
    }

    /// <summary>
    /// A new folder under the temp folder, deleted with all it holds on Dispose.
    /// </summary>
    public class ScratchFolder : IDisposable
    {
        public ScratchFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string File(string relativePath, string content = "x")
        {
            string full = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Folders made for a test outside the temp folder; on Dispose, each topmost folder that did not
    /// exist before is deleted with all it holds. The folders named on construction are moved aside for
    /// the test (the machine may have its own) and moved back on Dispose.
    /// </summary>
    public class ScratchTree : IDisposable
    {
        private readonly List<string> created = new List<string>();
        private readonly Dictionary<string, string> setAside = new Dictionary<string, string>();

        public ScratchTree(params string[] folders)
        {
            foreach (string folder in folders.Where(Directory.Exists))
            {
                setAside[folder] = folder + ".aside-" + Guid.NewGuid().ToString("N");
                Directory.Move(folder, setAside[folder]);
            }
        }

        public string Create(string path)
        {
            string probe = path;
            string topmostMissing = null;
            while (!string.IsNullOrEmpty(probe) && !Directory.Exists(probe))
            {
                topmostMissing = probe;
                probe = System.IO.Path.GetDirectoryName(probe);
            }
            if (topmostMissing != null)
            {
                created.Add(topmostMissing);
            }
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Records a folder that the code under test may make, to delete it if it does.</summary>
        public void Expect(string path)
        {
            if (!Directory.Exists(path))
            {
                created.Add(path);
            }
        }

        public void Dispose()
        {
            foreach (string folder in created)
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            foreach (KeyValuePair<string, string> folder in setAside)
            {
                Directory.Move(folder.Value, folder.Key);
            }
        }
    }

    /// <summary>
    /// A synchronization context that runs posted work at once and tells when the async void
    /// operations started under it have completed.
    /// </summary>
    public class InlineContext : System.Threading.SynchronizationContext
    {
        private readonly System.Threading.ManualResetEventSlim idle = new System.Threading.ManualResetEventSlim(true);
        private int operations;

        public override void Post(System.Threading.SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override void OperationStarted()
        {
            if (System.Threading.Interlocked.Increment(ref operations) == 1)
            {
                idle.Reset();
            }
        }

        public override void OperationCompleted()
        {
            if (System.Threading.Interlocked.Decrement(ref operations) == 0)
            {
                idle.Set();
            }
        }

        /// <summary>Starts the work under this context and waits until it and its async void calls are done.</summary>
        public static void Run(Action work, int timeoutSeconds = 60)
        {
            InlineContext context = new InlineContext();
            System.Threading.SynchronizationContext previous = Current;
            SetSynchronizationContext(context);
            try
            {
                work();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
            Assert.True(context.idle.Wait(TimeSpan.FromSeconds(timeoutSeconds)), "the work ends in time");
        }
    }
}
