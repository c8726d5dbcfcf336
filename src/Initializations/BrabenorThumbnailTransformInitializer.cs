/*
 * After the service container has finished configuring, adds BrabenorThumbnailTransform to the
 * container as a transient IModelTransform, so the editor's content models pass through it. The
 * module depends on the service container module. Initialize and Uninitialize do nothing.
 */
using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Brabenor.Episerver.Integration.ContentProviders;

namespace Brabenor.Episerver.Integration.Initializations
{
    [ModuleDependency(typeof(ServiceContainerInitialization))]
    public class BrabenorThumbnailTransformInitializer : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // The registration waits for ConfigurationComplete, so it is added after the other
            // container configuration.
            context.ConfigurationComplete +=
               (o, e) =>
               {
                   context.Services.AddTransient<IModelTransform, BrabenorThumbnailTransform>();
               };
        }

        public void Initialize(InitializationEngine context)
        {
            
        }

        public void Uninitialize(InitializationEngine context)
        {
           
        }
    }
}
