/*
 * Wraps a ReaderWriterLockSlim in disposable tokens so that a using block holds a read,
 * upgradeable-read or write lock for exactly its scope. Each extension method enters the lock in
 * the token's constructor, and the token's Dispose exits it.
 */
using System;
using System.Threading;

namespace SolbeLor.Tools.Common.Helper
{
  public static class ReaderWriterLockSlimExtensions
  {

    /// <summary>
    /// The lock is already held when this returns; if entering throws, no token exists, so nothing
    /// is released.
    /// </summary>
    public static IDisposable Read(this ReaderWriterLockSlim slimLock)
    {
      return new ReadLockToken(slimLock);
    }



    public static IDisposable UpgradeableRead(this ReaderWriterLockSlim slimLock)
    {
      return new UpgradeableReadLockToken(slimLock);
    }

    public static IDisposable Write(this ReaderWriterLockSlim slimLock)
    {
      return new WriteLockToken(slimLock);
    }

    private sealed class ReadLockToken : IDisposable
    {
      private ReaderWriterLockSlim slimLock;

      public ReadLockToken(ReaderWriterLockSlim slimLock)
      {
        this.slimLock = slimLock;
        slimLock.EnterReadLock();
      }

      public void Dispose()
      {
        // Clearing the field after exiting makes a second Dispose do nothing instead of exiting
        // the lock twice.
        if (slimLock == null)
        {
          return;
        }

        slimLock.ExitReadLock();
        slimLock = null;
      }
    }

    private sealed class UpgradeableReadLockToken : IDisposable
    {
      private ReaderWriterLockSlim slimLock;

      public UpgradeableReadLockToken(ReaderWriterLockSlim slimLock)
      {
        this.slimLock = slimLock;
        slimLock.EnterUpgradeableReadLock();
      }

      public void Dispose()
      {
        if (slimLock == null)
        {
          return;
        }

        slimLock.ExitUpgradeableReadLock();
        slimLock = null;
      }
    }

    private sealed class WriteLockToken : IDisposable
    {
      private ReaderWriterLockSlim slimLock;

      public WriteLockToken(ReaderWriterLockSlim slimLock)
      {
        this.slimLock = slimLock;
        slimLock.EnterWriteLock();
      }

      public void Dispose()
      {
        if (slimLock == null)
        {
          return;
        }

        slimLock.ExitWriteLock();
        slimLock = null;
      }
    }
  }
}
