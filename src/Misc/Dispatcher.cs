using System;
using System.Threading;

namespace Versus.Misc
{
    /// <summary>
    /// Runs actions on the Unity main thread, from any thread, through the main thread's
    /// synchronization context captured in Initialize.
    /// </summary>
    public static class Dispatcher
    {
        private static SynchronizationContext _mainThread;
        private static int _mainThreadId;

        public static void Initialize()
        {
            _mainThread = SynchronizationContext.Current;
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public static void RunOnMainThread(Action action)
        {
            if (_mainThread == null || Thread.CurrentThread.ManagedThreadId == _mainThreadId) action();
            else _mainThread.Post(_ => action(), null);
        }
    }
}
