/*
 * Reads the optional Factory app setting as a string, for AppFactory.
 */
using LorraRex.Core.Configuration;

namespace LorraRex.Core.Factory
{
	class FactoryConfiguration : ConfigurationHelper
	{
		public static string Factory
		{
			get { return GetOptionalObject<string>("Factory"); }
		}
	}
}
