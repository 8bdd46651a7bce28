/*
 * Renders a fixed information panel in a web part's editor pane and edits no web part properties.
 * Rendering writes static HTML and appends the license text from CalvoTix in green when that text
 * is not empty.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebPartPages.Communication;
using Microsoft.SharePoint.WebControls;

namespace DalroZo
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("AE Org Chart Web Part<br>&copy; 2022 <a href='http://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>VENDOR SOFTWARE LTD</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.35</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5901' target=_blank>(Details..)</a>");
            if (CalvoTix.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + CalvoTix.licenseInfo + "</font>");
            }
        }

        /// <summary>
        /// Reads nothing from the web part, because the pane has no fields to refresh.
        /// </summary>
        public override void SyncChanges()
        {
            
        }

        /// <summary>
        /// Returning true reports success to the editor zone, although no values are written back.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }
}
