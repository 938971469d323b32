using System.Linq;
using System.ServiceProcess;

namespace DrameRex.Business.Wrappers
{
    #region Service controller wrapper ===============================================================================
    /// <summary>
    /// Wraps <see cref="ServiceController"/>: lists the services installed on a machine through
    /// its service control manager.
    /// </summary>
    public class ServiceControllerWrapper : IServiceControllerWrapper
    {
        #region Constructors
        /// <summary>
        /// Creates the wrapper used to list services.
        /// </summary>
        public ServiceControllerWrapper()
        {
        }

        /// <summary>
        /// Creates the entry for one listed service.
        /// </summary>
        private ServiceControllerWrapper(string serviceName)
        {
            ServiceName = serviceName;
        }
        #endregion

        #region IServiceControllerWrapper
        /// <summary>
        /// Name of the listed service; null on the wrapper that lists.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Lists the services of machineName. Throws when its service control manager cannot be
        /// reached.
        /// </summary>
        public IServiceControllerWrapper[] GetServices(string machineName)
        {
            return ServiceController.GetServices(machineName)
                .Select(service =>
                {
                    using (service)
                    {
                        return (IServiceControllerWrapper)new ServiceControllerWrapper(service.ServiceName);
                    }
                })
                .ToArray();
        }
        #endregion
    }
    #endregion
}
