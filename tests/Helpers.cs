using System;
using System.Collections.Generic;
using System.IO;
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
    /// </summary>
    public class ScratchRegistry : IDisposable
    {
        private readonly List<string> created = new List<string>();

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
    /// exist before is deleted with all it holds.
    /// </summary>
    public class ScratchTree : IDisposable
    {
        private readonly List<string> created = new List<string>();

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
