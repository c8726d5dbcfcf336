<%@ WebHandler Language="C#" Class="Search" %>
// The host's search in its plainest form: runs the registered search providers of area
// "CMS/files" with the keyword ?q= and lists their results as JSON.
using System.Linq;
using System.Web;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Search;
using Newtonsoft.Json;

public class Search : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var query = new Query(context.Request.QueryString["q"] ?? "");
        var results = ServiceLocator.Current.GetInstance<SearchProvidersManager>().GetProviders("CMS/files").SelectMany(p => p.Search(query));
        context.Response.ContentType = "application/json";
        context.Response.Write(JsonConvert.SerializeObject(results.Select(r => new { r.Title, r.Url, r.IconCssClass, r.PreviewText })));
    }
}
