/*
 * Keeps one launcher running per session: the first process creates and owns a named mutex, and
 * later processes can set a named auto-reset event that the first one listens on. Release and
 * Dispose give up the mutex so that a waiting process can take over through WaitForOwnership.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Elnolix.Launcher.Services
{
    public sealed class SingleInstance : IDisposable
    {
        const string MutexName = "Local\\ELNOLIX.Launcher.Instance";
        const string EventName = "Local\\ELNOLIX.Launcher.Activate";

        readonly Mutex _mutex;
        readonly EventWaitHandle _activate;
        RegisteredWaitHandle _wait;
        public bool IsFirst { get; private set; }

        bool _owned;

        public SingleInstance()
        {
            // Created is true only if this call made the mutex; in that case initiallyOwned makes
            // this process its owner at once.
            _mutex = new Mutex(true, MutexName, out bool created);
            IsFirst = created; _owned = created;
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        }

        public bool WaitForOwnership(TimeSpan timeout)
        {
            if (_owned) return true;
            // An abandoned mutex still grants ownership, so it counts as acquired.
            try { _owned = _mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { _owned = true; }
            return _owned;
        }
        public void ListenForActivation(Action onActivate)
        {
            // Infinite timeout, and the wait re-arms after each signal, so onActivate runs on a
            // pool thread for every activation.
            _wait = ThreadPool.RegisterWaitForSingleObject(_activate,
                (s, timedOut) => onActivate(), null, -1, false);
        }
        public void SignalFirstInstance()
        {
            // Any failure while signalling is swallowed.
            try { _activate.Set(); } catch { /* nobody home */ }
        }
        public void Release()
        {
            if (!_owned) return;
            try { _mutex.ReleaseMutex(); } catch { }
            _owned = false;
        }
        public void Dispose()
        {
            _wait?.Unregister(null);
            Release();
            _mutex.Dispose();
            _activate.Dispose();
        }
    }
}
