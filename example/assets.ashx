<%@ WebHandler Language="C#" Class="AssetsPane" %>
// The host's assets pane in its plainest form: the component placed in the assets area names a
// repository key; the repository descriptor with that key gives the root; the children of the
// node (?id=, else the root) are listed through the host's GetChildrenQuery, as JSON.
using System.Linq;
using System.Web;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery.Models;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ViewComposition;
using Newtonsoft.Json;

public class AssetsPane : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var locator = ServiceLocator.Current;
        var component = locator.GetAllInstances<ComponentDefinitionBase>().First(c => c.PlugInAreas.Contains("/episerver/cms/assets/defaultgroup"));
        var key = (string)component.Settings.First(s => s.Name == "repositoryKey").Value;
        var repository = locator.GetAllInstances<IContentRepositoryDescriptor>().First(d => d.Key == key);
        var editor = locator.GetInstance<MetadataHandlerRegistry>().GetEditorDescriptor(typeof(ContentReference), key);
        var id = context.Request.QueryString["id"];
        var node = string.IsNullOrEmpty(id) ? repository.Roots.First() : ContentReference.Parse(id);
        var items = locator.GetInstance<GetChildrenQuery>().ExecuteQuery(new ContentQueryParameters { ReferenceId = node });
        context.Response.ContentType = "application/json";
        context.Response.Write(JsonConvert.SerializeObject(new
        {
            component = component.Title,
            widget = component.WidgetType,
            repository = repository.Name,
            containedTypes = repository.ContainedTypes.Select(t => t.Name),
            navigationTypes = repository.MainNavigationTypes.Select(t => t.Name),
            editor = editor == null ? null : editor.ClientEditingClass,
            node = node.ToString(),
            items = items.Select(i => new { contentLink = i.ContentLink.ToString(), i.Name, i.TypeIdentifier, i.IconClass, i.ThumbnailUrl, i.HasChildren })
        }));
    }
}
