using System;
using System.Windows.Threading;

namespace Torritix.Common.Threading
{
    public static class MainThreadHelper
    {
        private static Dispatcher _dispatcherMain;

        public static void InitMainDispatcherFromCurrentThread()
        {
            _dispatcherMain = Dispatcher.CurrentDispatcher;
        }

        /// <summary>Posts the action to the main thread's dispatcher and returns at once.</summary>
        public static DispatcherOperation BeginInvoke(Action<Exception> action, DispatcherPriority priority, Exception exception)
        {
            return _dispatcherMain.BeginInvoke(priority, action, exception);
        }
    }
}
