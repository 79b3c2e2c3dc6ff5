/*
 * Hosts the integration as a Windows service and registers its MEF exports: the app factory, an
 * operation tracker with empty hooks, the event log logger and the installer. The service gives
 * its ServiceController base one scheduled controller. OnStart sets the working directory before
 * the base start runs.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

using LorraRex.Core.Factory;
using LorraRex.Core.Operations;
using LorraRex.Core.Service.Controller;
using LorraRex.Core.Service.Logging;
using System.IO;
using LorraRex.Core.Logging;
using LorraRex.Core.Configuration;
using LorraRex.Reptile.Integration.IQRetail.SFTP;

namespace LorraRex.Reptile.Integration.IQRetail
{
	public class Service : ServiceController
	{
		/// <summary>
		/// Lazy builds the controller list on the first read of ServiceControllers and returns that
		/// same sequence afterwards.
		/// </summary>
		private System.Lazy<System.Collections.Generic.IEnumerable<IServiceController>> serviceControllers = new Lazy<System.Collections.Generic.IEnumerable<IServiceController>>(
			() => new[] { ScheduledServiceController.Instance }.AsEnumerable());

		public Service()
		{
            // InitializeComponent sets the name "Service1", and the next line replaces it with the
            // configured name, so these two lines must stay in this order.
            this.InitializeComponent();
			this.ServiceName = ServiceConfiguration.ServiceName;
		}

		public override System.Collections.Generic.IEnumerable<IServiceController> ServiceControllers
		{
			get
			{
				return this.serviceControllers.Value;
			}
		}

		protected override void OnStart(string[] args)
		{
			// A service does not start in its own folder, so setting the working directory to the
			// executable's folder makes relative file paths resolve beside the program.
			Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

			base.OnStart(args);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		
		private System.ComponentModel.IContainer components;
		
		private void InitializeComponent() {

			components = new System.ComponentModel.Container();
			// 
			// Service
			// 
			this.ServiceName = "Service1";

		}

		#endregion
	}

	[Export("AppFactory", typeof(MefFactory))]
	public class ServiceAppFactory : AppDirMefFactory
	{
		public ServiceAppFactory()
		{
			Operation.DefaultUserName = "service";
		}
	}

	[Export(typeof(IOperationTrackingService))]
	public class ServiceOperationTrackingService : OperationTrackingServiceBase
	{
		protected override bool IsInContext
		{
			get { return false; }
		}

		protected override void OnCreateCurrentOperation(OperationContext operationContext)
		{

		}

		protected override void OnDisposedCurrentOperation()
		{

		}
	}

	// Implements a Service-specific event log.
	[Export("ServiceLogger", typeof(ILogger))]
	[Export("ScopelessLogger", typeof(ILogger))]
	public class Logger : EventLogLogger
	{

	}

	// Found by the install helper, which installs the service under the configured name.
	[RunInstaller(true)]
	public class ProjectInstaller : LorraRex.Core.Service.ServiceInstaller
	{
	}

}
