/*
 * Renders asset previews in the CMS edit and preview modes. The descriptor limits the controller
 * to those two rendering tags, and it also applies to asset subtypes. Index passes the asset to
 * the "Preview" view.
 */
using EPiServer.Framework.DataAnnotations;
using EPiServer.Framework.Web;
using EPiServer.Web;
using EPiServer.Web.Mvc;
using Brabenor.Episerver.Integration.Models;
using System.Web.Mvc;

namespace Brabenor.Episerver.Integration.Providers
{
    [TemplateDescriptor(Inherited = true,
        TemplateTypeCategory = TemplateTypeCategories.MvcController, Tags = new[] { RenderingTags.Preview, RenderingTags.Edit }, Default = true, AvailableWithoutTag = false)]
    public class BrabenorAssetController : ActionControllerBase, IRenderTemplate<BrabenorAsset>
    {
        public ActionResult Index(BrabenorAsset currentContent)
        {
            return View("Preview", currentContent);
        }
    }
}
