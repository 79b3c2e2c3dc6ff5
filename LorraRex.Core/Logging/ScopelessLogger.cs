/*
 * Process-wide logger lookup: the static field resolves this shared export from the AppFactory
 * container when the type is first used, with MEF injecting the ILogger registered under the
 * ScopelessLogger contract.
 */
using System.ComponentModel.Composition;
using LorraRex.Core.Factory;

namespace LorraRex.Core.Logging
{
	[Export]
	[PartCreationPolicy(CreationPolicy.Shared)] // Shared here avoids this being created multiple times
	public class ScopelessLogger
	{
		public const string MefContractName = "ScopelessLogger";
		private ILogger logger;
		
		/// <summary>
		/// Failures here surface as TypeInitializationException on the first access to Log.
		/// </summary>
		private static ILogger instance = AppFactory.Instance.GetExportedValue<ScopelessLogger>().logger;
		public static ILogger Log { get { return instance; } }
		
		[ImportingConstructor]
		private ScopelessLogger([Import(MefContractName, typeof(ILogger), AllowRecomposition=false)]
					  ILogger logger)
		{
			this.logger = logger;
		}
	}
}
