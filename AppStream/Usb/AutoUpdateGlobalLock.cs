/*
 * Lets only one holder at a time run auto-update by taking a machine-wide named mutex that
 * everyone has full control over. Aquire builds the lock, which waits zero time and throws if
 * another owner holds the mutex. Dispose releases the mutex only if it was acquired and then
 * closes the handle. The constructor also calls Dispose itself on failure, before rethrowing.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using log4net;

namespace AppStream.Usb {
  internal class AutoUpdateGlobalLock : IDisposable {
    private static readonly ILog Log = LogManager.GetLogger(typeof(UsbDriverSetup));
    private readonly bool _hasHandle;

    private readonly Mutex _mutex;

    private AutoUpdateGlobalLock() {
      try {
        Log.Info("Trying to acquire AutoUpdateGlobalLock by creating a global mutex");

        const string MutexName = "Global\\{48fa19bd-c572-46b8-b648-cbee9760c883_AutoUpdate}";

        var mutexAccessRule =
          new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl,
            AccessControlType.Allow);
        var mutexSecurity = new MutexSecurity();
        mutexSecurity.AddAccessRule(mutexAccessRule);

        _mutex = MutexAcl.Create(true, MutexName, out var _, mutexSecurity);

        try {
          // A zero timeout returns at once, and false means another thread or process owns the
          // mutex.
          _hasHandle = _mutex.WaitOne(0);
        } catch (AbandonedMutexException e) {
          Log.Error("AutoUpdate global mutex was abandoned", e);
          // An abandoned mutex is still granted to this thread, so it counts as held.
          _hasHandle = true;
        }

        if (!_hasHandle) {
          throw new Exception("Couldn't acquire AutoUpdate global mutex. Another processs/thread is running");
        }
      } catch (Exception e) {
        Log.Info("Error while creating AutoUpdate global mutex", e);
        Dispose();
        throw;
      }
    }

    public static AutoUpdateGlobalLock Aquire() {
      return new AutoUpdateGlobalLock();
    }

    public void Dispose() {
      Log.Info("Disposing AutoUpdate global mutex");

      if (_mutex == null) return;
      if (_hasHandle) _mutex.ReleaseMutex();
      _mutex.Close();
    }
  }
}
