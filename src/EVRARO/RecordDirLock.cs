#nullable disable
using System.Security.Cryptography;
using System.Text;

namespace EVRARO;

/// <summary>
/// Guards a recording folder across processes with a named mutex, so two instances never record
/// into the same directory at once.
/// </summary>
public static class RecordDirLock
{
    public static string MutexName(string directory)
    {
        // Full path, trailing separators trimmed and upper-cased, so "C:\Rec\" and "c:\rec" map to
        // the same mutex name.
        var full = System.IO.Path.GetFullPath(directory)
            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // Only the first 8 hash bytes are used, giving 16 hex characters after the fixed prefix.
        return "Local\\EVRARO.RecordDir." + Convert.ToHexString(hash, 0, 8);
    }

    public static IDisposable TryTake(string directory)
    {
        var mutex = new Mutex(false, MutexName(directory));
        try
        {
            // A zero timeout makes this a non-blocking try; null means another holder already owns
            // the folder.
            if (mutex.WaitOne(0)) return new Hold(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still owned by this thread once the exception is thrown, so it
            // counts as taken.
            return new Hold(mutex);
        }
        mutex.Dispose();
        return null;
    }

    private sealed class Hold : IDisposable
    {
        private Mutex _mutex;

        public Hold(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls release the mutex at most
            // once.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null) return;
            try { mutex.ReleaseMutex(); }
            catch (ApplicationException) { /* 잠금이 없음 */ }
            mutex.Dispose();
        }
    }
}
