/*
 * MEF-shared holder that exposes the ILogger imported under the ServiceLogger contract name as a
 * static Log property. The logger is resolved once from AppFactory when the class is first used.
 */
using System.ComponentModel.Composition;

using LorraRex.Core.Factory;
using LorraRex.Core.Logging;

namespace LorraRex.Core.Service.Logging
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ServiceLogger
    {
        public const string MefContractName = "ServiceLogger";

        private static ILogger instance = AppFactory.Instance.GetExportedValue<ServiceLogger>().logger;

        public static ILogger Log
        {
            get { return instance; }
        }

        private readonly ILogger logger;

        /// <summary>
        /// Only the container builds this. Recomposition is off, so the logger never changes.
        /// </summary>
        [ImportingConstructor]
        private ServiceLogger([Import(MefContractName, typeof(ILogger), AllowRecomposition = false)] ILogger logger) 
        {
            this.logger = logger;
        }
    }
}
