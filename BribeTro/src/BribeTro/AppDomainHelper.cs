/*
 * Ties an engine to the lifetime of the current application domain. The public constructor
 * subscribes to the domain's unhandled-exception and unload events. The unload handler tells the
 * engine the domain's friendly name is unloading and then removes both subscriptions. The
 * exception handler logs each failure under a log4net logger named after the domain.
 */
using System;

namespace BribeTro
{
    public class AppDomainHelper
    {
        /// <summary>
        /// The unload handler skips the PluginUnloading notification when this is null.
        /// </summary>
        private IEAEngine engine = null;

        private AppDomainHelper()
        {}

        public AppDomainHelper(IEAEngine engine)
        {
            this.engine = engine;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            var log = log4net.LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);
            log.Info("Unload..");
            if (engine != null)
            {
                // The engine is told the name before the handlers are detached, so it hears of the
                // unload while this helper is still subscribed.
                engine.PluginUnloading(AppDomain.CurrentDomain.FriendlyName);
            }
            // Both handlers are removed so neither runs again for this helper, and the domain-wide
            // events stop referring to this instance's unload handler.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Static, so it never reaches the engine. When ExceptionObject is not an Exception, the
        /// object itself is formatted into the message. The empty catch keeps a logging failure
        /// from raising a second exception inside the handler.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var log = log4net.LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);
                log.Info("Unhandled Exception..");
                var ex = e.ExceptionObject as Exception;
                if (ex != null)
                {
                    log.Error(
                        string.Format(
                            "Unhandled Exception caught. App Domain:{0} IsTerminating:{1}",
                            AppDomain.CurrentDomain.FriendlyName, e.IsTerminating), ex);
                }
                else
                {
                    log.Error(
                        string.Format(
                            "Unhandled Exception caught. App Domain:{0} IsTerminating:{1}\r\n{2}",
                            AppDomain.CurrentDomain.FriendlyName, e.IsTerminating, e.ExceptionObject));
                }
            }
            catch
            {
            }
        }
    }
}
