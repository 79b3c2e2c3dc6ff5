/*
 * MEF factory whose only catalog is an ApplicationCatalog over the application's directory.
 */
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Registration;

namespace LorraRex.Core.Factory
{
	public class AppDirMefFactory : MefFactory
	{
		public AppDirMefFactory()
		{
			var reflectionContext = CreateApplicationCatalogRegistrationBuilder();
			var applicationCatalog = reflectionContext != null 
				? new ApplicationCatalog(reflectionContext) 
				: new ApplicationCatalog();
			
			Add(applicationCatalog);
		}

        /// <summary>
        /// Override to supply convention registrations; it runs from the base constructor, before
        /// any derived constructor body, so it cannot rely on fields assigned there.
        /// </summary>
        protected virtual RegistrationBuilder CreateApplicationCatalogRegistrationBuilder()
        {
            return null;
        }
	}
}
