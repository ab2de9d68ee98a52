using System;
using System.IO;
using System.Threading;

namespace Dms.Common.Threading
{
    /// <summary>
    /// A machine-wide lock that other processes see: a byte-range lock on a file named after the
    /// lock in the temp folder (named mutexes do not cross processes under Mono). Re-entrant for
    /// its holder.
    /// </summary>
    public class MutexManager : IDisposable
    {
        private readonly string _path;
        private FileStream _held;

        public MutexManager(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            _path = Path.Combine(Path.GetTempPath(), name + ".lock");
            Mutex = new LockHandle(this);
        }

        public LockHandle Mutex { get; }

        /// <summary>
        /// Tries to take the lock without waiting.
        /// </summary>
        public bool Aquire()
        {
            lock (this)
            {
                if (_held == null)
                    _held = TryLock();
                return _held != null;
            }
        }

        /// <summary>
        /// Whether the lock is free (or held here), without keeping it.
        /// </summary>
        public bool CanAcquire()
        {
            lock (this)
            {
                if (_held != null)
                    return true;
                var stream = TryLock();
                stream?.Dispose();
                return stream != null;
            }
        }

        public void Release()
        {
            lock (this)
            {
                _held?.Dispose();
                _held = null;
            }
        }

        public void Dispose()
        {
            Release();
        }

        private FileStream TryLock()
        {
            var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                stream.Lock(0, 1);
                return stream;
            }
            catch (IOException)
            {
                stream.Dispose();
                return null;
            }
        }

        public class LockHandle
        {
            private readonly MutexManager _owner;

            internal LockHandle(MutexManager owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Waits until the lock is taken.
            /// </summary>
            public bool WaitOne()
            {
                while (!_owner.Aquire())
                    Thread.Sleep(100);
                return true;
            }
        }
    }
}
