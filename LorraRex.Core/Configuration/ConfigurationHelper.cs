/*
 * Base helpers that read appSettings values as typed results, plus the exception raised when
 * configuration is unusable. Each getter fetches the raw string from
 * ConfigurationManager.AppSettings and hands it to the try-parse delegate that PrimitivesParser
 * supplies for T. They differ only in what a false parse result yields: an exception, a null
 * nullable struct, or a null reference.
 */
using System;
using System.Configuration;
using LorraRex.Core.Support;

namespace LorraRex.Core.Configuration
{
	public class ConfigurationHelper
	{
		public static ConnectionStringSettings GetOptionalConnectionString(string name)
		{
			return ConfigurationManager.ConnectionStrings[name];
		}

		protected static T GetRequired<T>(string key)
		{
			T result;
			// Any false result from the parser raises the KeyNotFound message, whatever the raw
			// value was.
			if (!PrimitivesParser.Get<T>()(ConfigurationManager.AppSettings[key], out result))
				throw BadConfigurationException.KeyNotFound(key);
			return result;
		}

		protected static T? GetOptional<T>(string key) where T : struct
		{
			T result;
			if (PrimitivesParser.Get<T>()(ConfigurationManager.AppSettings[key], out result))
				return result;
			return null;
		}

		protected static T GetOptionalObject<T>(string key) where T : class
		{
			T result;
			if (PrimitivesParser.Get<T>()(ConfigurationManager.AppSettings[key], out result))
				return result;
			return null;
		}
	}

	public class BadConfigurationException : ApplicationException
	{
		public static BadConfigurationException KeyNotFound(string keyName)
		{
			return new BadConfigurationException(string.Format("The configuration value for entry {0} was not found", keyName));
		}

		public static BadConfigurationException BadValue(string keyName, string value, string valueType)
		{
			// Placeholders are {0} key, {1} value, {2} type name; key Port, value abc and type
			// integer give "The configuration value abc is not an integer for key Port".
			return new BadConfigurationException(string.Format("The configuration value {1} is not an {2} for key {0}", keyName, value, valueType));
		}

		/// <summary>
		/// Private, so instances come only from the KeyNotFound and BadValue factories.
		/// </summary>
		private BadConfigurationException(string message) : base(message) { }
	}
}
