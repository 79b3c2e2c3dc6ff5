/*
 * Holds the process-wide MEF container, created lazily from a factory type named in the Factory
 * app setting. Reading Instance builds the configured MefFactory once and returns its Container,
 * which in turn builds its composition container on first use.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Registration;

namespace LorraRex.Core.Factory
{
	public class AppFactory
	{
		public const string AppFactoryContractName = "AppFactory";

		private static MefFactory appFactory = null;
		private static readonly object appFactoryLock = new object();
		public static CompositionContainer Instance
		{
            get
            {
                // When the "Factory" setting is missing or blank, GetFactoryFromConfig returns
                // null and reading Container throws NullReferenceException. The lock makes the
                // first reads of several threads share one factory.
                lock (appFactoryLock)
                {
                    appFactory = appFactory ?? GetFactoryFromConfig();
                    return appFactory.Container;
                }
            }
		}

        #region Startup
        private static MefFactory GetFactoryFromConfig()
        {
            string type = FactoryConfiguration.Factory;
            if (string.IsNullOrWhiteSpace(type))
                return null;

            // Expects exactly "TypeName, AssemblyName": "My.Factory, My.Assembly" splits into two
            // parts that are trimmed before loading, while a fully qualified name with Version or
            // Culture has more commas and is rejected.
            var items = type.Split(',');
            if (items.Length != 2)
                throw new ConfigurationErrorsException("Invalid format for type and assembly name for class Factory");
            if (string.IsNullOrEmpty(items[0]))
                throw new ConfigurationErrorsException("The type name was not specified for class Factory");
            if (string.IsNullOrEmpty(items[1]))
                throw new ConfigurationErrorsException("The assembly name was not specified for class Factory");

            // GetType with throwOnError true throws when the type is missing, the cast fails
            // unless it derives from MefFactory, and a public parameterless constructor is needed.
            return (MefFactory)Activator.CreateInstance(Assembly.Load(items[1].Trim()).GetType(items[0].Trim(), true));
        }
        #endregion
	}
}
