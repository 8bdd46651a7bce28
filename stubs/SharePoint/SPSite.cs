// Stand-in for SharePoint's context, site, web and user (Microsoft.SharePoint). A site is a folder of
// this web application: the root site is the application's folder, a sub-site a sub-folder of it.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get { return new SPContext(); }
        }

        public SPSite Site
        {
            get { return new SPSite(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + HttpRuntime.AppDomainAppVirtualPath); }
        }

        public SPWeb Web
        {
            get { return Site.OpenWeb(); }
        }
    }

    public class SPSite : IDisposable
    {
        readonly string path;

        public SPSite(string requestUrl)
        {
            string appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + "/";
            string urlPath = Uri.UnescapeDataString(new Uri(requestUrl).AbsolutePath).TrimEnd('/') + "/";
            if (!urlPath.StartsWith(appPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
            }
            path = urlPath.Substring(appPath.Length).Trim('/');
            OpenWeb();
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(path);
        }

        public SPWeb OpenWeb(string strUrl)
        {
            return new SPWeb((path + "/" + strUrl).Trim('/'));
        }

        /// <summary>
        /// Releases nothing, unlike SharePoint's SPSite, which frees unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        internal readonly string Folder;
        internal readonly string ServerRelativeUrl;

        internal SPWeb(string path)
        {
            Folder = Path.Combine(HttpRuntime.AppDomainAppPath, path);
            ServerRelativeUrl = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + (path == "" ? "" : "/" + path);
            if (!Directory.Exists(Folder))
            {
                throw new FileNotFoundException("There is no Web named \"" + ServerRelativeUrl + "\".");
            }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public string Url
        {
            get { return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl; }
        }

        /// <summary>
        /// Gives the thread's culture, not the regional setting SharePoint stores for the web.
        /// </summary>
        public CultureInfo Locale
        {
            get { return CultureInfo.CurrentCulture; }
        }

        public SPUser CurrentUser
        {
            get
            {
                string name = ConfigurationManager.AppSettings["SharePoint.CurrentUser"];
                return string.IsNullOrEmpty(name) ? null : new SPUser(name);
            }
        }

        public void Dispose()
        {
        }
    }

    public class SPUser
    {
        internal SPUser(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
