/*
 * Serves a remote asset as a file download when the CMS routes a request to an asset item.
 * ProcessRequest takes the routed content and returns 404 when nothing is routed or the asset has
 * no download URL. Users without read access go to the access-denied handler. Otherwise the whole
 * file is fetched as bytes through BrabenorRepository and written out as an attachment named after
 * the asset. The parameterless constructor resolves the same dependencies from the service
 * locator.
 */
using System.Net;
using System.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Brabenor.Episerver.Integration.Models;
using Brabenor.Episerver.Integration.Repositories;

namespace Brabenor.Episerver.Integration.Providers
{
    public class BrabenorAssetHandler : IHttpHandler, IRenderTemplate<BrabenorAsset>
    {
        private readonly IContentRouteHelper _contentRouteHelper;
        private readonly IAccessDeniedHandler _accessDeniedHandler;
        private readonly BrabenorRepository _brabenorRepository;
        private readonly IBlobFactory _blobFactory;

        public BrabenorAssetHandler(
            IContentRouteHelper _contentRouteHelper,
            IAccessDeniedHandler _accessDeniedHandler,
            BrabenorRepository _brabenorRepository,
            IBlobFactory _blobFactory)
        {
            this._contentRouteHelper = _contentRouteHelper;
            this._accessDeniedHandler = _accessDeniedHandler;
            this._brabenorRepository = _brabenorRepository;
            this._blobFactory = _blobFactory;
        }

        /// <summary>
        /// ASP.NET creates IHttpHandler instances through a parameterless constructor, so this
        /// chain pulls the dependencies from the locator instead.
        /// </summary>
        public BrabenorAssetHandler() : this(
            ServiceLocator.Current.GetInstance<IContentRouteHelper>(),
            ServiceLocator.Current.GetInstance<IAccessDeniedHandler>(),
            ServiceLocator.Current.GetInstance<BrabenorRepository>(),
            ServiceLocator.Current.GetInstance<IBlobFactory>()
        )
        { }

        /// <summary>
        /// False makes ASP.NET use a fresh handler instance for each request.
        /// </summary>
        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            var content = this._contentRouteHelper.Content;
            if (content == null)
            {
                throw new HttpException((int)HttpStatusCode.NotFound, "Not Found.");
            }

            // Checks the current user's read permission on this item before anything is fetched
            // from the remote library.
            if (!content.QueryDistinctAccess(AccessLevel.Read))
            {
                this._accessDeniedHandler.AccessDenied(new HttpContextWrapper(context));
                return;
            }

            // IRenderTemplate<BrabenorAsset> ties this handler to asset content, and the cast
            // relies on that.
            var brabenorAsset = content as BrabenorAsset;
            if (string.IsNullOrEmpty(brabenorAsset.Url.Download))
            {
                throw new HttpException((int)HttpStatusCode.NotFound, "Not Found.");
            }

            // The whole file is held in memory as a byte array before any of it is written to the
            // response.
            var downloadResult = this._brabenorRepository.DownloadContent(brabenorAsset.Url.Download);
            if (downloadResult == null)
            {
                throw new HttpException((int)HttpStatusCode.NotFound, "Not Found.");
            }

            // The attachment disposition together with the octet-stream type makes browsers save
            // the file rather than display it.
            context.Response.AddHeader("content-disposition", "attachment; filename=\"" + brabenorAsset.Name + "\"");
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(downloadResult, 0, downloadResult.Length);
            // Private cacheability lets only the user's own browser keep the response, for up to
            // one day.
            context.Response.Cache.SetCacheability(HttpCacheability.Private);
            context.Response.Cache.SetMaxAge(System.TimeSpan.FromDays(1));
            // End flushes the response and stops request processing, so nothing placed after it
            // would run.
            context.Response.End();
        }
    }
}
