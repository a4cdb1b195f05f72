// Stand-ins, compiled only off Windows, for what Mono lacks: the Windows user SID, named kernel events
// and mutexes that other processes can open, and the shell opening a URL. Declared in Program.cs's own
// namespace, they are found before the System types, so Program.cs runs unchanged. A named object is a
// small file in the temp folder holding its owner's pid; a signal is a second file that the owner
// picks up.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Valnoro.Windows
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public Sid User { get; private set; }

        public static WindowsIdentity GetCurrent() { return new WindowsIdentity { User = new Sid { Value = "S-1-22-1-" + getuid() } }; }

        internal sealed class Sid { public string Value { get; set; } }
    }

    internal static class NamedObject
    {
        public static string PathOf(string name, string kind) { return Path.Combine(Path.GetTempPath(), "valnoro-" + name.Replace('\\', '_') + "." + kind); }

        /// <summary>Takes the name for this process unless a living process already holds it.</summary>
        public static bool Claim(string path)
        {
            if (HeldByOther(path)) return false;
            File.WriteAllText(path, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            return true;
        }

        public static bool HeldByOther(string path)
        {
            int pid;
            try { pid = int.Parse(File.ReadAllText(path)); } catch (IOException) { return false; } catch (FormatException) { return false; }
            return pid != System.Diagnostics.Process.GetCurrentProcess().Id && Directory.Exists("/proc/" + pid);
        }
    }

    internal sealed class Mutex : IDisposable
    {
        private readonly string path;
        private readonly bool owned;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            path = NamedObject.PathOf(name, "mutex");
            createdNew = owned = NamedObject.Claim(path);
        }

        public void Dispose() { if (owned) File.Delete(path); }
    }

    internal class EventWaitHandle : System.Threading.EventWaitHandle
    {
        private readonly string owner, signal;
        private readonly Timer watch;

        public EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(initialState, mode)
        {
            owner = NamedObject.PathOf(name, "owner"); signal = NamedObject.PathOf(name, "signal");
            if (!NamedObject.Claim(owner)) throw new IOException("Adlı olay başka bir süreçte açık: " + name);
            File.Delete(signal);
            // The owner turns a signal file that another process left into a real Set.
            watch = new Timer(delegate { if (File.Exists(signal)) { File.Delete(signal); base.Set(); } }, null, 100, 100);
        }

        private EventWaitHandle(string name) : base(false, EventResetMode.ManualReset) { signal = NamedObject.PathOf(name, "signal"); }

        public static new EventWaitHandle OpenExisting(string name)
        {
            if (!NamedObject.HeldByOther(NamedObject.PathOf(name, "owner"))) throw new WaitHandleCannotBeOpenedException();
            return new EventWaitHandle(name);
        }

        public new bool Set()
        {
            if (watch != null) return base.Set();
            File.WriteAllText(signal, "");
            return true;
        }

        protected override void Dispose(bool explicitDisposing)
        {
            if (watch != null) { watch.Dispose(); File.Delete(owner); }
            base.Dispose(explicitDisposing);
        }
    }

    internal class Process : System.Diagnostics.Process
    {
        /// <summary>Mono cannot open a URL through the shell, so a URL goes to xdg-open.</summary>
        public static new System.Diagnostics.Process Start(string fileName)
        {
            return fileName.Contains("://") ? System.Diagnostics.Process.Start("xdg-open", "\"" + fileName + "\"") : System.Diagnostics.Process.Start(fileName);
        }
    }
}
