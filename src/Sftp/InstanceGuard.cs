using System;
using System.Collections.Generic;
using System.Threading;

namespace Sftp
{
    /// <summary>
    /// Single-instance guard on named mutexes.
    /// </summary>
    internal static class InstanceGuard
    {
        private static readonly Dictionary<string, Mutex> held = new Dictionary<string, Mutex>();

        /// <summary>
        /// Creates and holds the named mutex; false when another instance already holds it.
        /// </summary>
        public static bool TryAcquire(string name)
        {
            bool createdNew;
            Mutex mutex = new Mutex(true, name, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }
            lock (held)
                held[name] = mutex;
            return true;
        }

        public static void Release(string name)
        {
            Mutex mutex;
            lock (held)
            {
                if (!held.TryGetValue(name, out mutex))
                    return;
                held.Remove(name);
            }
            mutex.ReleaseMutex();
            mutex.Dispose();
        }

        /// <summary>
        /// Whether an instance holds the named mutex.
        /// </summary>
        public static bool Exists(string name)
        {
            Mutex mutex;
            if (!Mutex.TryOpenExisting(name, out mutex))
                return false;
            mutex.Dispose();
            return true;
        }

        public static bool IsRunning(string name)
        {
            return Exists(name);
        }
    }
}
