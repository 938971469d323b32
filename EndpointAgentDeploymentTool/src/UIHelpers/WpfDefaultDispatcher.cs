using System;
using System.Windows;
using System.Windows.Threading;
using DrameRex.Domain;

namespace EndpointAgentDeploymentTool.UIHelpers
{
    /// <summary>
    /// Marshals callbacks to the dispatcher of the thread that constructed it, so it must be
    /// constructed on the UI thread.
    /// </summary>
    public class WpfDefaultDispatcher : IDispatcher
    {
        private readonly Dispatcher callerDispatcher;

        public WpfDefaultDispatcher()
        {
            callerDispatcher = Dispatcher.CurrentDispatcher;
        }

        public void Invoke(Action callback)
        {
            // After the dispatcher starts shutting down, callbacks are dropped without running.
            if (callerDispatcher.HasShutdownStarted || callerDispatcher.HasShutdownFinished)
            {
                return;
            }

            if (callerDispatcher.CheckAccess())
            {
                // If on the UI thread, don't bother posting, because we know
                // that execution can proceed sychronously anyway.
                callback();
            }
            else
            {
                // Post the callback on the UI thread so that it can modify
                // bound properties.
                callerDispatcher.BeginInvoke(callback, DispatcherPriority.Background);
            }
        }
    }
}
