/*
 * Adapts a Windows service to a list of child IServiceController instances. OnStart and OnStop,
 * and the explicit IServiceController methods, all go through one lazily created inner controller.
 * The default inner controller starts the children in the order ServiceControllers yields them and
 * stops them in reverse, and each pass runs inside an operation created for the current thread
 * principal. Subclasses supply the children by overriding ServiceControllers, and can replace the
 * start and stop logic by overriding CreateIServiceController.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

using LorraRex.Core.Factory;
using LorraRex.Core.Operations;
using LorraRex.Core.Service.Logging;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Service.Controller
{
    public class ServiceController : ServiceBase, IServiceController
    {
        public const string LogTag = "ServiceController";

        protected virtual IServiceController CreateIServiceController() 
        {
            return new IServiceControllerImplementation(this);
        }

        /// <summary>
        /// Empty by default, so a service that does not override this starts and stops nothing. It
        /// is read again on each Start and each Stop.
        /// </summary>
        public virtual IEnumerable<IServiceController> ServiceControllers
        {
            get { return Enumerable.Empty<IServiceController>(); }
        }

        protected class IServiceControllerImplementation : IServiceController
        {
            ServiceController parent;

            public IServiceControllerImplementation(ServiceController serviceController)
            {
                parent = serviceController;
            }

            public virtual void Start()
            {
                using (Operation.CreateOperationFor(Thread.CurrentPrincipal))
                {
                    try
                    {
                        // The try wraps the whole loop, so an exception from one child is logged
                        // and the children after it are not started.
                        foreach (var serviceController in parent.ServiceControllers)
                        {
                            serviceController.Start();
                        }
                    }
                    catch (System.Exception e)
                    {
                        ServiceLogger.Log.Error(LogTag, e.FormatForLog());
                    }
                }
            }

            public virtual void Stop()
            {
                using (Operation.CreateOperationFor(Thread.CurrentPrincipal))
                {
                    try
                    {
                        // Reverse order shuts down later children before the ones they were
                        // started after.
                        foreach (var serviceController in parent.ServiceControllers.Reverse())
                        {
                            serviceController.Stop();
                        }
                    }
                    catch (System.Exception e)
                    {
                        ServiceLogger.Log.Error(LogTag, e.FormatForLog());
                    }
                }
            }
        }

        private IServiceController serviceControllerCache;
        
        private IServiceController ServiceControllerCache
        {
            get { return serviceControllerCache ?? (serviceControllerCache = CreateIServiceController()); }
        }

        protected override void OnStart(string[] args)
        {
            this.ServiceControllerCache.Start();
        }

        protected override void OnStop()
        {
            this.ServiceControllerCache.Stop();
        }

        void IServiceController.Start()
        {
            ServiceControllerCache.Start();
        }

        void IServiceController.Stop()
        {
            ServiceControllerCache.Stop();
        }
    }
}
