using System;
using System.Text;
using System.Threading;

namespace Mineza.Launcher
{
  // One launcher at a time per data folder.
  public sealed class SingleInstance : IDisposable
  {
    readonly Mutex mutex;
    /// <summary>
    /// Set only after the mutex is owned; Release turns it off so a second release or Dispose
    /// doesn't release again.
    /// </summary>
    bool owned = true;

    SingleInstance(Mutex mutex)
    {
      this.mutex = mutex;
    }

    public static SingleInstance TryAcquire(DataFolder data, TimeSpan wait)
    {
      // Created without initial ownership; ownership comes only from WaitOne.
      var mutex = new Mutex(false, MutexName(data));
      bool owns;
      try { owns = mutex.WaitOne(wait); }
      catch (AbandonedMutexException) { owns = true; }   // the copy that held it is gone
      if (owns) { return new SingleInstance(mutex); }
      // A null result means another launcher holds this data folder.
      mutex.Dispose();
      return null;
    }

    public void Release()
    {
      if (!owned) { return; }
      owned = false;
      // ReleaseMutex must run on the thread that acquired the mutex.
      mutex.ReleaseMutex();
    }

    public void Dispose()
    {
      Release();
      mutex.Dispose();
    }

    // Hashes the upper-cased data root, so spellings that differ only in case
    // share one name.
    static string MutexName(DataFolder data)
    {
      using (var sha = new System.Security.Cryptography.SHA256Cng())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data.Root.ToUpperInvariant()));
        // "Local\\" limits the name to the current session; 16 hex characters are 64 bits of the
        // hash.
        return "Local\\Mineza.Launcher." + FileHash.Hex(hash).Substring(0, 16);
      }
    }
  }
}
