/*
 * Static accessors for the required ServiceName and ServiceDescription settings, read through
 * GetRequired on every access.
 */
using LorraRex.Core.Configuration;

namespace LorraRex.Core.Service
{
    public class ServiceConfiguration : ConfigurationHelper
    {
        public static string ServiceName
        {
            get { return GetRequired<string>("ServiceName"); }
        }

        public static string ServiceDescription
        {
            get { return GetRequired<string>("ServiceDescription"); }
        }
    }
}
