/*
 * Makes MVC look for views only in the add-on's protected module folder under Views/Shared, using
 * the view name as the file name.
 */
namespace Brabenor.Episerver.Integration.Rendering
{
    using System.Web.Mvc;

    public class BrabenorViewEngine : RazorViewEngine
    {
        public BrabenorViewEngine()
        {
            base.ViewLocationFormats = new[]
                                                   {
                                                       "~/modules/_protected/Brabenor.Episerver.Integration/Views/Shared/{0}.cshtml"
                                                   };
        }
    }
}
