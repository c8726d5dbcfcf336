/*
 * Registers a display template for BrabenorAsset that points at BrabenorAsset.cshtml in the module's
 * Shared views folder. Register adds it as the default template, inherited by subtypes and usable
 * without a rendering tag. It can therefore be picked when no tag-specific template, such as the
 * preview controller, applies. OnTemplateResolved has no body.
 */
using Brabenor.Episerver.Integration.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Web;
using EPiServer.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Mvc;
using System.Web.Mvc;

namespace Brabenor.Episerver.Integration.Rendering
{
    using EPiServer.DataAbstraction;

    /// <summary>
    /// The attribute registers this class as an IViewTemplateModelRegistrator, which lets the CMS
    /// find it and call Register.
    /// </summary>
    [ServiceConfiguration(typeof(IViewTemplateModelRegistrator))]
    public class TemplateCoordinator : IViewTemplateModelRegistrator
    {
        public const string BrabenorViewFolder = "~/modules/_protected/Brabenor.Episerver.Integration/Views/Shared/";

        //Handle events
        public static void OnTemplateResolved(object sender, TemplateResolverEventArgs args)
        {
        }

        public void Register(TemplateModelCollection viewTemplateModelRegistrator)
        {
            viewTemplateModelRegistrator.Add(typeof(BrabenorAsset), new TemplateModel
            {
                Name = "BrabenorAsset",
                Inherit = true,
                Default = true,
                AvailableWithoutTag = true,
                Path = BrabenorPartialPath("BrabenorAsset.cshtml")
            });
        }

        /// <summary>
        /// Example: "BrabenorAsset.cshtml" becomes
        /// "~/modules/_protected/Brabenor.Episerver.Integration/Views/Shared/BrabenorAsset.cshtml".
        /// </summary>
        private static string BrabenorPartialPath(string fileName)
        {
            return string.Format("{0}{1}", BrabenorViewFolder, fileName);
        }
    }
}
