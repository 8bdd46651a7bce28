// Stand-in for SharePoint's farm object (Microsoft.SharePoint.Administration): the build version is
// the web.config appSetting SharePoint.BuildVersion.
using System;
using System.Configuration;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version(ConfigurationManager.AppSettings["SharePoint.BuildVersion"]); }
        }
    }
}
