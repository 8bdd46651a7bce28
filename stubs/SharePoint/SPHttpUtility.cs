// Stand-in for SharePoint's SPHttpUtility (Microsoft.SharePoint.Utilities): hands on to System.Web.HttpUtility.
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        public static string UrlKeyValueEncode(string keyOrValue)
        {
            return HttpUtility.UrlEncode(keyOrValue);
        }
    }
}
