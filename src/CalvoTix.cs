/*
 * Renders an organisation chart from a SharePoint list in which each row names a node and its
 * parent. Settings come from personalizable properties and from a pipe-separated Options string
 * that CreateChildControls parses. OnPreRender checks the required columns and works out a license
 * state. It then loads the list rows into a DataTable, either fresh or from the ASP.NET cache,
 * picks the root node, and walks the rows, calling GetBoxHTML for each box. In Cards and Vertical
 * mode that HTML is collected in lit; in Chart mode rows go into rowData and rowProperties for a
 * Google Charts OrgChart script that RenderContents emits. Instance fields carry state between
 * these lifecycle methods, so they rely on running in page-lifecycle order.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Collections;

namespace DalroZo
{
    /// <summary>
    /// Web part whose private fields are per-request working state. lit, dmp, rowData,
    /// rowProperties and cssStyle are only appended to while the page runs and are written out
    /// together in RenderContents.
    /// </summary>
    public class CalvoTix : WebPart
    {
        /// <summary>
        /// Shared by every instance in the application domain, not just this page.
        /// CreateChildControls increments it and keeps the value modulo 100 as currentInstance, so
        /// the 123rd call yields suffix 23 for the chart div id and drawChart function name.
        /// </summary>
        static int CalvoTixInstanceCounter = 0;

        /// <summary>
        /// lic holds license messages written after the content; lit holds the main HTML output and
        /// any error text shown to the user.
        /// </summary>
        string lic = "";
        string lit = "";
        string cssStyle = "";
        /// <summary>
        /// Trace HTML list items; options are logged here even before trace is known, but the text
        /// is only written out when trace is on.
        /// </summary>
        string dmp = "";
        /// <summary>
        /// Comma-separated JavaScript row literals for the Google chart's addRows call, built one
        /// row per GetBoxHTML call in Chart mode.
        /// </summary>
        string rowData = "";
        string mailIcon = "";
        string phoneIcon = "";
        string subDrIcon = "";
        string subDrIcUp = "";
        /// <summary>
        /// photoColumn is the name tested with Fields.ContainsField; photoField is the DataTable
        /// column actually read. The photocolumn option sets both, photocolumninternal only the
        /// latter.
        /// </summary>
        string photoColumn = "Photo";
        string photoField = "Photo";
        /// <summary>
        /// Filled in OnPreRender from the configured column names with spaces encoded as _x0020_,
        /// the form used by DataTable column names.
        /// </summary>
        string parentColumn = "";
        string nodeColumn = "";
        /// <summary>
        /// Pixel width of a direct-report box, kept as text and pasted straight into the inline
        /// CSS.
        /// </summary>
        string drBoxWidth = "250";
        /// <summary>
        /// Accumulates data.setRowProperty calls that give individual chart rows a style, keyed by
        /// row index.
        /// </summary>
        string rowProperties = "";
        bool loadLoader = true;
        bool showPhoto = true;
        /// <summary>
        /// Thickness in pixels of the vertical connector line under the root box in Cards mode, set
        /// by the lines option.
        /// </summary>
        string lineWidth = "1";
        /// <summary>
        /// Lowercased names of the root's direct reports, filled only in Chart mode with
        /// DirectReportsOnly; the second pass in OnPreRender adds the rows whose parent is in this
        /// list.
        /// </summary>
        ArrayList Nodes = new ArrayList();
        /// <summary>
        /// Stays GenericList until the list is opened or the cached flags are read; GetBoxHTML
        /// treats picture and document libraries differently, taking the photo from the file name.
        /// </summary>
        int listType = (int)SPListTemplateType.GenericList;
        string listUrl = "";
        string colorField = "Color";
        string urlField = "URL";
        string detailUrl = "";
        string printButtonCaption = "Print Orgchart";
        string printCss = "";
        /// <summary>
        /// Level colours set by the levelcolors option in the order manager, main node, direct
        /// report; empty means no level colour is applied.
        /// </summary>
        string managerColor = "";
        string directReportColor = "";
        string mainNodeColor = "";
        /// <summary>
        /// Lowercased root node name, matched against lowercased node and parent values of each
        /// row.
        /// </summary>
        string rootNode = "";

        /// <summary>
        /// Chart uses the Google OrgChart; Cards and Vertical build HTML boxes, with Vertical
        /// stacking direct reports in a column with connector lines.
        /// </summary>
        public enum ChartTypeOption
        {
            Chart = 0,
            Cards = 1,
            Vertical = 2
        }

        /// <summary>
        /// The member name itself is written into the chart.draw size option, so these lowercase
        /// names are what the chart script receives.
        /// </summary>
        public enum ChartSizeOption
        {
            small = 0,
            medium = 1,
            large = 2
        }

        protected string _SiteName = "";

        /// <summary>
        /// Empty uses the current web. A value starting with http opens a separate site collection;
        /// any other value is opened as a subweb of the current site. A name in square brackets is
        /// replaced by the query-string parameter of that name.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Site Name"), WebDescription("Enter the name of the site")]
        public string SiteName
        {
            get { return _SiteName; }
            set { this._SiteName = value; }
        }

        protected string _ListName = "";

        /// <summary>
        /// Like SiteName, a value in square brackets is read from the query-string parameter named
        /// inside the brackets.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("List Name"), WebDescription("Enter the name of the list")]
        public string ListName
        {
            get { return _ListName; }
            set { this._ListName = value; }
        }

        protected string _ViewName = "";

        /// <summary>
        /// Only the view's query (its filter and sort) is applied when loading items; an empty name
        /// loads every item of the list.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("View Name"), WebDescription("Enter the name of the List View (optional)")]
        public string ViewName
        {
            get { return _ViewName; }
            set { this._ViewName = value; }
        }

        protected string _NodeColumn = "";

        /// <summary>
        /// Column name as shown; OnPreRender encodes spaces as _x0020_ before it is used to read
        /// DataTable rows.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Node List Field Name"), WebDescription("Enter the name of the List column that contains the node")]
        public string NodeColumn
        {
            get { return _NodeColumn; }
            set { this._NodeColumn = value; }
        }

        protected string _ParentColumn = "";

        [WebBrowsable(true), Personalizable, WebDisplayName("Parent List Field Name"), WebDescription("Enter the name of the List column that contains the parent of the node")]
        public string ParentColumn
        {
            get { return _ParentColumn; }
            set { this._ParentColumn = value; }
        }

        protected string _RootUser = "";

        /// <summary>
        /// The value current is replaced by the signed-in user's display name. A connected field
        /// value or a rootuser query parameter takes precedence over this property.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Root User"), WebDescription("optionally enter the name of the root user")]
        public string RootUser
        {
            get { return _RootUser; }
            set { this._RootUser = value; }
        }

        protected string _Template = "";

        /// <summary>
        /// Box content with placeholders: {Column}, {mail:Column}, {phone:Column}, {URL:text} and
        /// {Photo}. In Cards mode, square brackets mark a footer on the root box.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Field Template"), WebDescription("Enter the List columns to be displayed")]
        public string Template
        {
            get { return _Template; }
            set { this._Template = value; }
        }

        protected string _TooltipColumn = "";

        /// <summary>
        /// When the value contains a pipe, it is treated as semicolon-separated entries and only
        /// selected parts are shown (see GetBoxHTML).
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Tooltip List Field Name"), WebDescription("Optionally enter the name of the List column that contains the node tooltip")]
        public string TooltipColumn
        {
            get { return _TooltipColumn; }
            set { this._TooltipColumn = value; }
        }

        protected string _DetailViewTemplate = "";

        /// <summary>
        /// When set, clicking a card box opens a modal dialog on the detail page, and drill-down
        /// moves onto the arrow icon.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Detail View Template"), WebDescription("optionally enter the name of your detail view template")]
        public string DetailViewTemplate
        {
            get { return _DetailViewTemplate; }
            set { this._DetailViewTemplate = value; }
        }

        protected ChartTypeOption _ChartType = ChartTypeOption.Cards;

        [WebBrowsable(true), Personalizable, WebDisplayName("Chart Type"), WebDescription("select the org chart type")]
        public ChartTypeOption ChartType
        {
            get { return _ChartType; }
            set { this._ChartType = value; }
        }

        protected ChartSizeOption _NodeSize = ChartSizeOption.medium;

        /// <summary>
        /// Chart mode passes the name as the OrgChart size and also picks the container font size
        /// from it.
        /// </summary>
        [Personalizable, WebBrowsable(true), WebDisplayName("Chart Node Size"), WebDescription("select the size of the chart nodes")]
        public ChartSizeOption NodeSize
        {
            get { return _NodeSize; }
            set { this._NodeSize = value; }
        }

        protected bool _NodeCollapse = false;

        /// <summary>
        /// In Chart mode this enables the chart's collapse option. In card modes, clicking a box
        /// posts back with its node name, so the chart is redrawn with that node as root.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Enable Collapse/Expand"), WebDescription("Enable collapsing/expanding of nodes via double click")]
        public bool NodeCollapse
        {
            get { return _NodeCollapse; }
            set { this._NodeCollapse = value; }
        }

        protected bool _DirectReportsOnly = true;

        /// <summary>
        /// Only used in Chart mode, where it limits the chart to the root, its direct reports and
        /// one further level.
        /// </summary>
        [WebBrowsable(true), Personalizable, WebDisplayName("Show Direct Reports only"), WebDescription("Only show the root node and its direct reports")]
        public bool DirectReportsOnly
        {
            get { return _DirectReportsOnly; }
            set { this._DirectReportsOnly = value; }
        }

        protected bool _PrintButton = false;

        [WebBrowsable(true), Personalizable, WebDisplayName("Show 'Print Orgchart' Button"), WebDescription("display or hide the 'Print Orgchart' link")]
        public bool PrintButton
        {
            get { return _PrintButton; }
            set { this._PrintButton = value; }
        }

        /// <summary>
        /// Used as the chart's node class in Chart mode and appended to each card box style; the
        /// text boxwidth inside it is rewritten to width for root and manager boxes.
        /// </summary>
        protected string _NodeCSS = "background-color:#e7e7e7;color:gray;padding:4px";

        [WebBrowsable(true), Personalizable, WebDisplayName("Chart Node CSS Style"), WebDescription("Enter the optional CSS style for the chart nodes")]
        public string NodeCSS
        {
            get { return _NodeCSS; }
            set { this._NodeCSS = value; }
        }

        protected int _PhotoHeight = 40;

        [WebBrowsable(true), Personalizable, WebDisplayName("User Photo Height"), WebDescription("Enter the height of the User's thumbnail image in pixels")]
        public int PhotoHeight
        {
            get { return _PhotoHeight; }
            set { this._PhotoHeight = value; }
        }

        /// <summary>
        /// Minutes to keep list data in the ASP.NET cache; zero means the list is read on every
        /// request and nothing is cached.
        /// </summary>
        protected int _CacheDuration = 0;

        [WebBrowsable(true), Personalizable, WebDisplayName("Cache Retention Time"), WebDescription("Enter the data cache retention time in minutes")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { this._CacheDuration = value; }
        }

        /// <summary>
        /// Pipe-separated name=value pairs parsed in CreateChildControls, for example
        /// trace=1|lines=2.
        /// </summary>
        protected string _Options = "";

        [WebBrowsable(true), Personalizable, WebDisplayName("Options"), WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { this._Options = value; }
        }

        protected string _LicenseKey = "";

        [WebBrowsable(true), Personalizable, WebDisplayName("License Key"), WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { this._LicenseKey = value; }
        }

        protected DateTime _InstallDate;

        /// <summary>
        /// Hidden from the editor; set to the first render time when no key is configured, and used
        /// as the start of the 30 day evaluation count.
        /// </summary>
        [WebBrowsable(false), Personalizable, WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { this._InstallDate = value; }
        }
        /// <summary>
        /// Static, so the last value written by any instance is what every instance sees.
        /// </summary>
        public static string licenseInfo = "";
        int currentInstance = 0;
        bool trace = false;
        bool isDisabled = false;
        bool dataOK = false;
        int SPVersion = 0;
        bool fullTrace = false;
        /// <summary>
        /// The opened list, kept so GetBoxHTML can load items for attachment lookups; on a cache
        /// hit it comes from the cache instead.
        /// </summary>
        SPList myList;
        bool hasAttachField = false;
        bool hasPhotoField = false;
        bool hasColorField = false;
        bool hasURLField = false;
        /// <summary>
        /// Counts processed rows across the main pass; dataOK becomes true only when it ends above
        /// zero, and the chart script depends on that.
        /// </summary>
        int count = 0;
        DataTable dt;
        bool googleChart = false;
        bool isExternalList = false;
        DataView dataView;
        bool showCollapsed = false;
        bool newWindow = false;
        bool rtl = false;
        /// <summary>
        /// Index of the next Google chart row; each setRowProperty call relies on it matching the
        /// row's position in addRows.
        /// </summary>
        int chartNodeCount = 0;
        bool verticalChart = false;
        /// <summary>
        /// Counts direct-report boxes so that Vertical mode adds its connector lines only before
        /// the first one.
        /// </summary>
        int nbrDirectReports = 0;
        bool chromeBrowser = false;

        /// <summary>
        /// Supplies a single custom editor part whose ID is derived from this web part's ID, so it
        /// stays unique per instance on the page.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();
            MyEditor myeditor = new MyEditor();
            myeditor.ID = this.ID + "_editorPart";
            editorParts.Add(myeditor);
            return new EditorPartCollection(editorParts);
        }

        IWebPartField myProvider = null;
        string myConnField = "";
        /// <summary>
        /// Callback for a connected provider; stores the field value as text, which OnPreRender
        /// then uses as the root node.
        /// </summary>
        void ReceiveField(object objField)
        {
            if (objField != null)
                myConnField = (string)objField;
        }

        /// <summary>
        /// Consumer end of a Field connection; the value is requested right away through
        /// ReceiveField rather than read later.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }


        /// <summary>
        /// Skipped when the part is disabled through the AEdisabled=1 query string or a title
        /// ending in /disabled. Records the farm's major version, which later steps use for layouts
        /// paths and license checks.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if ((Page.Request.QueryString["AEdisabled"] == "1") || (Title.EndsWith("/disabled"))) { return; }
            dmp += "<li><b>OnLoad</b>";
            SPVersion = SPFarm.Local.BuildVersion.Major;
            var ua = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToLower();
            dmp = dmp + "<br>UA=" + SPHttpUtility.HtmlEncode(ua);
            // Only the Chrome marker in the lowercased user agent is checked; the result also
            // chooses the print script variant in RenderContents.
            chromeBrowser = ua.Contains("chrome/");
            // On major version 14 in Chart mode for non-Chrome browsers, an X-UA-Compatible meta
            // tag asking for IE10 mode is inserted as the first head control, since that tag must
            // come early in the head.
            if ((SPVersion == 14) && (ChartType == ChartTypeOption.Chart) && !chromeBrowser)
            {
                dmp += "<br>setting IE10 Mode..";
                var meta = new System.Web.UI.HtmlControls.HtmlMeta();
                meta.HttpEquiv = "X-UA-Compatible";
                meta.Content = "IE=10";
                this.Page.Header.Controls.AddAt(0, meta);
            }
        }


        /// <summary>
        /// Applies the Options string and sets the RTL direction, CSS class, icon paths and
        /// chart-mode flags. All of these must be in place before OnPreRender calls GetBoxHTML.
        /// </summary>
        protected override void CreateChildControls()
        {
            isDisabled = (Page.Request.QueryString["AEdisabled"] == "1") || (Title.EndsWith("/disabled"));
            if (isDisabled) { return; }
            // Incremented only for enabled parts, so disabled ones do not use up instance numbers.
            CalvoTixInstanceCounter++;
            currentInstance = CalvoTixInstanceCounter % 100;
            base.CreateChildControls();
            string rtlOption = "";
            string wpClass = "";
            // Each entry is split at its first equals sign. An entry with no equals sign, or with
            // it in first place, keeps the whole text as the name and an empty value. Unknown
            // names are ignored but still logged.
            var arr = _Options.Split('|');
            foreach (string option in arr)
            {
                var optionName = option;
                var optionValue = "";
                var pos = optionName.IndexOf("=");
                if (pos > 0)
                {
                    optionValue = optionName.Substring(pos + 1);
                    optionName = optionName.Substring(0, pos);
                }
                // Names are matched case-insensitively; values keep their case.
                switch (optionName.ToLower())
                {
                    case "trace":
                        // trace=1 gives normal trace and trace=2 gives full trace, which also
                        // lists the DataTable columns. Any other value turns both off.
                        trace = (optionValue == "1");
                        fullTrace = (optionValue == "2");
                        if (fullTrace)
                        {
                            trace = true;
                        }
                        break;
                    case "photocolumn":
                        photoColumn = optionValue;
                        photoField = optionValue;
                        break;
                    case "photocolumninternal":
                        photoField = optionValue;
                        break;
                    case "css":
                        cssStyle = optionValue;
                        break;
                    case "drboxwidth":
                        drBoxWidth = optionValue;
                        break;
                    case "loadchart":
                        // Any value other than 1 turns these switches off, because each is set by
                        // comparing with "1".
                        loadLoader = optionValue == "1";
                        break;
                    case "showcollapsed":
                        showCollapsed = optionValue == "1";
                        break;
                    case "target":
                        newWindow = optionValue == "1";
                        break;
                    case "rtl":
                        rtlOption = optionValue;
                        break;
                    case "showphoto":
                        showPhoto = optionValue == "1";
                        break;
                    case "lines":
                        lineWidth = optionValue;
                        break;
                    case "colorcolumn":
                        colorField = optionValue;
                        break;
                    case "urlcolumn":
                        urlField = optionValue;
                        break;
                    case "wpclass":
                        wpClass = optionValue;
                        break;
                    case "print":
                        printButtonCaption = optionValue;
                        break;
                    case "printcss":
                        printCss = optionValue;
                        break;
                    // Example: levelcolors=red,blue sets the manager colour to red and the main
                    // node colour to blue, and leaves the direct-report colour empty.
                    case "levelcolors":
                        var arr2 = optionValue.Split(',');
                        if (arr2.Length > 0) { managerColor = arr2[0]; }
                        if (arr2.Length > 1) { mainNodeColor = arr2[1]; }
                        if (arr2.Length > 2) { directReportColor = arr2[2]; }
                        break;
                }
                dmp += "<li>Option " + optionName + "=" + optionValue;
            }
            if (trace)
            {
                dmp += "<li>SP Version=" + SPVersion;
                dmp += "<li>Instance=" + currentInstance;
            }
            // Direction starts from the current web's locale; rtl=1 or rtl=0 then overrides it,
            // and any other value leaves the locale's choice.
            rtl = SPContext.Current.Web.Locale.TextInfo.IsRightToLeft;
            if (trace)
            {
                dmp += "<li>RightToLeft=" + rtl;
            }
            if (rtlOption == "1") { rtl = true; }
            else
                    if (rtlOption == "0") { rtl = false; }
            // The wpclass option replaces the default AEOC class on the web part.
            if (!string.IsNullOrEmpty(wpClass))
            {
                this.CssClass = wpClass;
            }
            else
            {
                this.CssClass = "AEOC";
            }
            {
                // Major version 15 and above keep images under the versioned /_layouts/15 path.
                var layouts = "/_layouts/images/DalroZo/";
                if (SPVersion >= 15) { layouts = "/_layouts/15/images/DalroZo/"; }
                mailIcon = layouts + "mail.png";
                phoneIcon = layouts + "phone.png";
                subDrIcon = layouts + "ArrowDown.svg";
                subDrIcUp = layouts + "ArrowUp.svg";
                // Derived once here and read by GetBoxHTML, OnPreRender and RenderContents.
                googleChart = _ChartType == ChartTypeOption.Chart;
                verticalChart = _ChartType == ChartTypeOption.Vertical;
            }
        }
        /// <summary>
        /// Builds one box for a row. boxType 1 is the root, 2 the manager above it, and any other
        /// value a direct report. In Chart mode it appends a chart row and returns an empty string;
        /// otherwise it returns the box HTML. It returns null when reading Attachments fails, which
        /// the callers' string concatenation treats as empty. It relies on dt, dataView, myList,
        /// the column flags and rootNode being set by OnPreRender first.
        /// </summary>
        private string GetBoxHTML(DataRowView dr, string node, string parent, int boxType)
        {
            string photoSrc = "";
            string colorStyle = "";
            string linkUrl = "";
            string tooltip = "";
            // For picture and document libraries the file name column is the photo, so the photo
            // fields are overwritten for this and every later call.
            if ((listType == (int)SPListTemplateType.PictureLibrary) || (listType == (int)SPListTemplateType.DocumentLibrary))
            {
                photoColumn = "FileLeafRef";
                photoField = "FileLeafRef";
                hasPhotoField = true;
            }
            if (showPhoto & hasPhotoField)
            {
                string url = "";
                if (!string.IsNullOrEmpty(photoColumn))
                {
                    url = dr[photoField].ToString();
                    if (trace)
                    {
                        dmp += "<li>Photo=" + url;
                    }
                    // Library file names are made into URLs by prefixing the list's root folder
                    // path.
                    if (photoColumn == "FileLeafRef")
                    {
                        url = listUrl + "/" + url;
                    }
                    else
                    {
                        // Image column values look like url, description, and a comma inside the
                        // URL is written as two commas. Doubled commas are first swapped for a
                        // placeholder so the last single comma is the separator. Example:
                        // a,,b.jpg, pic becomes a¬b.jpg, pic, is cut to a¬b.jpg, and since it ends
                        // in .jpg the placeholder is turned back into a comma: a,b.jpg.
                        url = url.Replace(",,", "¬");
                        int loc = url.LastIndexOf(",");
                        if (loc > 0)
                        {
                            url = url.Substring(0, loc);
                        }
                    }
                    string urlend = url.ToLower();
                    if ((urlend.EndsWith(".jpg")) || (urlend.EndsWith(".gif")) || (urlend.EndsWith(".png")))
                    {
                        photoSrc = url.Replace("¬", ",");
                    }
                    else
                    {
                        photoSrc = url;
                    }
                }
            }
            else
            if (showPhoto & hasAttachField)
            {
                try
                {
                    string attchFlag = dr["Attachments"].ToString();
                    if (attchFlag == "1")
                    {
                        string dispID = dr["ID"].ToString();
                        try
                        {
                            SPListItem li = myList.Items.GetItemById(int.Parse(dispID));
                            foreach (string att in li.Attachments)
                            {
                                if (trace)
                                {
                                    dmp += "|Attachment=" + att;
                                }
                                string atest = att.ToLower();
                                if ((atest.EndsWith(".gif")) || (atest.EndsWith(".jpg")) ||
                                    (atest.EndsWith(".png")) || (atest.EndsWith(".jpeg")))
                                {
                                    photoSrc = li.Attachments.UrlPrefix + att;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            dmp += "<li>Attachment List ID search error for ID " + dispID;
                        }
                    }
                }
                catch (Exception e)
                {
                    lit += "<br>Attachments column not found!<br>" + e.Message;
                    if (trace)
                    {
                        dmp += "<br>" + e.StackTrace;
                    }
                    return null;
                }
            }
            if (hasColorField)
            {
                // The colour column is used as a raw CSS background value.
                colorStyle = dr[colorField].ToString();
            }
            if (hasURLField)
            {
                linkUrl = dr[urlField].ToString();
                if (trace)
                {
                    dmp += "|URL=" + linkUrl;
                }
                var strpos = linkUrl.IndexOf(",");
                if (strpos > 0)
                {
                    tooltip = linkUrl.Substring(strpos + 2);
                    linkUrl = linkUrl.Substring(0, strpos);
                }
            }
            // A non-empty tooltip column value replaces the URL description. If it contains a
            // pipe, it is split on semicolons, and an entry contributes its text before the pipe
            // only when the part from the pipe onward is exactly 37 characters long.
            if (!string.IsNullOrEmpty(_TooltipColumn))
            {
                if (dr[_TooltipColumn] != null)
                {
                    var tt = dr[_TooltipColumn].ToString();
                    if (!string.IsNullOrEmpty(tt))
                    {
                        if (trace)
                        {
                            dmp += "|Tip=" + tooltip;
                        }
                        if (tt.Contains("|"))
                        {
                            var arrToolTip = tt.Split(';');
                            tt = "";
                            for (int t = 0; t < arrToolTip.Length; t++)
                            {
                                var cutPos = arrToolTip[t].IndexOf("|");
                                if (arrToolTip[t].Length - cutPos == 37)
                                {
                                    if (t > 0)
                                    {
                                        tt += ", ";
                                    }
                                    tt += arrToolTip[t].Substring(0, cutPos);
                                }
                            }
                        }
                        tooltip = tt;
                    }
                }
            }
            string hstring = "";
            // str starts as the template, and placeholders are replaced in it for this row only;
            // _Template itself is never changed.
            var str = _Template;
            if (googleChart)
            {
                if (!string.IsNullOrEmpty(_Template))
                {
                    // Only the first {URL:text} is located, though Replace changes every identical
                    // one. With a link, the text becomes an anchor and linkUrl is cleared, so the
                    // whole box is not also made clickable. Without a link the placeholder is
                    // removed.
                    if (str.Contains("{URL:"))
                    {
                        int loc1 = str.IndexOf("{URL:");
                        int loc2 = str.IndexOf("}", loc1 + 5);
                        if (loc2 > 0)
                        {
                            string txt = str.Substring(loc1 + 5, loc2 - loc1 - 5);
                            if (!string.IsNullOrEmpty(linkUrl))
                            {
                                string anchor = "";
                                if (newWindow) { anchor = " target=_blank"; }
                                str = str.Replace("{URL:" + txt + "}", "<a href=\"" + linkUrl + "\"" + anchor + ">" + txt + "</a>");
                                linkUrl = "";
                            }
                            else
                            {
                                str = str.Replace("{URL:" + txt + "}", "");
                            }
                        }
                    }
                    // Every DataTable column is offered to the template. Values are HTML-encoded
                    // and cut at the first pipe. Multi-value text ;#Ann;#Bob;# becomes ,Ann,Bob,
                    // then Ann,Bob, then Ann, Bob.
                    foreach (DataColumn col in dt.Columns)
                    {
                        // DataTable names encode spaces as _x0020_, so template placeholders use
                        // the form with plain spaces.
                        string columnName = col.ColumnName.Replace("_x0020_", " ");
                        string inValue = SPHttpUtility.HtmlEncode(dr[col.ColumnName].ToString());
                        var vPos = inValue.IndexOf("|");
                        if (vPos > 0)
                        {
                            inValue = inValue.Substring(0, vPos);
                        }
                        if ((inValue.StartsWith(";#")) && (inValue.EndsWith(";#")))
                        {
                            inValue = inValue.Replace(";#", ",");
                            inValue = inValue.Trim(',');
                            inValue = inValue.Replace(",", ", ");
                        }
                        else if (inValue.StartsWith("http"))
                        {
                            string anchor = "";
                            if (newWindow) { anchor = " target=_blank"; }
                            var hrefPos = inValue.IndexOf(",");
                            if (hrefPos > 0)
                            {
                                inValue = "<a href='" + inValue.Substring(0, hrefPos) + "' " + anchor + ">" + inValue.Substring(hrefPos + 2) + "</a>";
                            }
                        }
                        else if (inValue.Contains("@") && inValue.Contains(".") && !inValue.Contains(" ") && inValue.Length < 60)
                        {
                            inValue = "<a href='mailto:" + inValue + "'>" + inValue + "</a>";
                        }
                        str = str.Replace("{" + columnName + "}", inValue);
                    }
                }
                string titleBox = "";
                // Without a template the box shows only the node name.
                if (string.IsNullOrEmpty(_Template))
                {
                    titleBox = SPHttpUtility.HtmlEncode(node);
                }
                if (!string.IsNullOrEmpty(photoSrc))
                {
                    string aligndirection = "left";
                    if (rtl) { aligndirection = "right"; }
                    titleBox += "<img class=AEOCphoto src=\"" + photoSrc + "\">";
                    // The photo rule is added to cssStyle again for every box with a photo,
                    // floating the photo to the right in RTL pages.
                    cssStyle = cssStyle + " .AEOCphoto {float:" + aligndirection + ";height:" + _PhotoHeight + "px}";
                }
                if (!string.IsNullOrEmpty(_Template))
                {
                    titleBox += str;
                }
                string extraStyle = "";
                if (hasURLField && !string.IsNullOrEmpty(linkUrl))
                {
                    titleBox = "<div onclick=\"window.location.href=~" + linkUrl + "~\">" + titleBox + "</div>";
                    extraStyle = "cursor:pointer;";
                }
                if (!string.IsNullOrEmpty(colorStyle))
                {
                    extraStyle = extraStyle + "background:" + colorStyle;
                }
                // These level rules append after any colour-column background, so the later
                // declaration wins. In Chart mode the root gets the manager colour and its
                // children the main node colour.
                if ((node.ToLower() == rootNode) && !string.IsNullOrEmpty(managerColor))
                {
                    extraStyle = extraStyle + ";background:" + managerColor;
                }
                else
                if ((parent.ToLower() == rootNode) && !string.IsNullOrEmpty(mainNodeColor))
                {
                    extraStyle = extraStyle + ";background:" + mainNodeColor;
                }
                else
                if (!string.IsNullOrEmpty(directReportColor))
                {
                    extraStyle = extraStyle + ";background:" + directReportColor;
                }
                if (chartNodeCount > 0) { rowData += ","; }
                // Row layout is [{v:id, f:html}, parent, tooltip]. Ids and parents are lowercased
                // and trimmed so a child's parent matches its manager's v. Example: node Ann Lee
                // under Bob gives v:'ann lee' and parent 'bob'.
                rowData += "[{v:'" + node.ToLower().Trim() + "', f:'" + titleBox.Replace("'", "").Replace("~", "\\'") + "'},'" + parent.ToLower().Trim() + "', '" + System.Web.HttpUtility.JavaScriptStringEncode(tooltip) + "']\n";
                if (!string.IsNullOrEmpty(extraStyle))
                {
                    // The style is keyed by chartNodeCount before it is incremented, which is the
                    // index this row gets in addRows.
                    rowProperties += "data.setRowProperty(" + chartNodeCount + ",'style', '" + extraStyle + "');\n";
                }
                chartNodeCount++;
            }
            else
            {
                // In Cards mode the root photo is drawn 10 pixels taller; Vertical mode keeps
                // every photo the same size.
                int photoSize = _PhotoHeight;
                if (boxType == 1)
                {
                    if (!verticalChart)  { photoSize = photoSize + 10; }
                }
                string photoDirection = "float:right";
                if (verticalChart) { photoDirection = "float:left;margin-right:10px"; }
                if (!string.IsNullOrEmpty(photoSrc))
                {
                    photoSrc = "<img class=AEOCphoto style='" + photoDirection + "' height=" + photoSize + " src='" + photoSrc + "'>";
                }
                bool hasDetail = false;
                string mainDrillDown = "";
                string extraStyle = ";";
                string hoverTit = "drill down..";
                // With collapsing enabled, the box click posts back with the node name, quotes
                // removed, as the event argument; OnPreRender uses it as the new root. The [drill]
                // marker becomes the hover title later.
                if (_NodeCollapse)
                {
                    mainDrillDown = "title='[drill]' onclick=\"javascript:" + Page.ClientScript.GetPostBackEventReference(this, node.Replace("'", "")) + "\"";
                    extraStyle = ";cursor:pointer;";
                }
                string outerDivStyle = "position:relative;" + _NodeCSS;
                if (!string.IsNullOrEmpty(colorStyle))
                {
                    outerDivStyle = outerDivStyle + ";background:" + colorStyle;
                }
                string divClassName = "AEOCLroot";
                switch (boxType)
                {
                    // The root box drops the postback handler, so clicking the root does not
                    // re-root the chart.
                    case 1:
                        if (verticalChart)
                        {
                            outerDivStyle = "width:320px;min-height:" + (photoSize + 10) + "px;padding:8px;background-color:#f3f3f3;margin-bottom:0";
                        }
                        else
                        {
                            outerDivStyle = "width:320px;min-height:" + (photoSize + 6) + "px;border-bottom:2px solid gray;margin-left:auto;margin-right:auto;margin-bottom:0;" + outerDivStyle.Replace("boxwidth", "width");
                        }
                        if (!string.IsNullOrEmpty(mainNodeColor))
                        {
                            outerDivStyle = outerDivStyle + ";background-color:" + mainNodeColor;
                        }
                        mainDrillDown = "";
                        break;
                    // The manager box keeps the postback handler, so clicking it moves the chart
                    // up one level.
                    case 2:
                        divClassName = "AEOCLmanager";
                        if (verticalChart)
                        {
                            outerDivStyle = "position:relative;width:320px;margin-top:5px;margin-bottom:0;padding:8px" + extraStyle;
                        }
                        else
                        {
                            outerDivStyle = "width:320px;min-height:" + (photoSize + 6) + "px;margin-left:auto;margin-right:auto;margin-top:5px;margin-bottom:10px" + extraStyle + outerDivStyle.Replace("boxwidth", "width");
                        }
                        if (!string.IsNullOrEmpty(managerColor))
                        {
                            outerDivStyle = outerDivStyle + ";background-color:" + managerColor;
                        }
                        break;
                    default:
                        divClassName = "AEOCLdirectreport";
                        extraStyle = ";cursor:default;";
                        hoverTit = "";
                        // Scans every row for one whose parent equals this node. If found, the box
                        // gets a pointer cursor and a drill icon. This is a linear scan per box,
                        // so the work grows with the square of the row count.
                        foreach (DataRowView rv in dataView)
                        {
                            if (rv[parentColumn] != null)
                            {
                                if (node.ToLower() == rv[parentColumn].ToString().Replace("'", "").ToLower())
                                {
                                    if (trace)
                                    {
                                        dmp += "<br>Subreport found";
                                    }
                                    extraStyle = ";cursor:pointer;";
                                    hoverTit = "drill down..";
                                    hasDetail = true;
                                    break;
                                }
                            }
                        }
                        // Vertical mode gives each direct report a full-width block indented under
                        // the connector; Cards mode lines them up inline.
                        if (verticalChart)
                        {
                            outerDivStyle = ";width:" + drBoxWidth + "px;min-height:" + (photoSize + 6) + "px;margin:0 10px 4px 50px;display:block;padding:8px;text-align:left;vertical-align:top;" + extraStyle;
                        }
                        else
                        {
                            outerDivStyle = ";width:" + drBoxWidth + "px;min-height:" + (photoSize + 6) + "px;margin-right:10px;display:inline-block;text-align:left;vertical-align:top;margin-bottom:10px" + extraStyle + outerDivStyle;
                        }
                        if (!string.IsNullOrEmpty(directReportColor))
                        {
                            outerDivStyle = outerDivStyle + ";background-color:" + directReportColor;
                        }
                        nbrDirectReports++;
                        break;
                }
                string lookupValue = "";
                // In Cards and Vertical mode the ID column's encoded value is kept to fill the
                // detail-page URL. {Photo} is skipped here so the photo markup can be placed after
                // the loop.
                if (!string.IsNullOrEmpty(_Template))
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        string columnName = col.ColumnName.Replace("_x0020_", " ");
                        string inValue = SPHttpUtility.HtmlEncode(dr[col.ColumnName].ToString());
                        if (col.ColumnName == "ID")
                        {
                            lookupValue = inValue;
                        }
                        if ((inValue.StartsWith(";#")) && (inValue.EndsWith(";#")))
                        {
                            inValue = inValue.Replace(";#", ",");
                            inValue = inValue.Trim(',');
                            inValue = inValue.Replace(",", ", ");
                        }
                        if (columnName != "Photo")
                        {
                            str = str.Replace("{" + columnName + "}", inValue);
                        }
                        // A mail placeholder becomes a mail-icon link to the value; a phone
                        // placeholder becomes an icon followed by the value.
                        str = str.Replace("{mail:" + columnName + "}", "<a href='mailto:" + inValue + "'><img src='" + mailIcon + "' border=0 width=16 style='vertical-align:text-bottom' title='send mail..'></a>&nbsp;");
                        str = str.Replace("{phone:" + columnName + "}", "<img src='" + phoneIcon + "' border=0 width=16 style='vertical-align:text-bottom' title='phone number'>&nbsp;" + inValue);
                        // Square brackets become a footer paragraph on the root box and are
                        // removed from every other box; after the first column nothing is left to
                        // replace.
                        if (boxType == 1)
                        {
                            str = str.Replace("[", "<p class=AEOCfooter style='padding-top:6px'>");
                            str = str.Replace("]", "</p>");
                        }
                        else
                        {
                            str = str.Replace("[", "");
                            str = str.Replace("]", "");
                        }
                    }
                }
                // Drill icons appear on the manager box (up arrow, top right) and on direct
                // reports that have reports of their own (down arrow, bottom right). With a detail
                // template the postback handler goes on the icon, because the box click opens the
                // dialog.
                if ((hasDetail) || (boxType == 2))
                {
                    string iconSource = subDrIcon;
                    string iconstyle = "width:16px;position:absolute;right:3px;bottom:3px";
                    if (verticalChart)
                    {
                        iconstyle = "width:16px;float:right";
                    }
                    if (boxType == 2)
                    {
                        if (verticalChart)
                        {
                            iconstyle = "width:16px;position:absolute;top:16px;right:3px";
                        }
                        else
                        {
                            iconstyle = "width:16px;position:absolute;top:5px;right:5px";
                        }
                        iconSource = subDrIcUp;
                    }
                    if (!string.IsNullOrEmpty(_DetailViewTemplate))
                    {
                        str += "<img src='" + iconSource + "' border=0 style='" + iconstyle + "' title='drill down..' " + mainDrillDown.Replace("[drill]", hoverTit) + ">";
                    }
                    else
                    {
                        str += "<img src='" + iconSource + "' border=0 style='" + iconstyle + "' title='drill down..'>";
                    }
                }
                string modalDetail = "";
                // A URL column link takes priority over the detail dialog. The dialog URL's [id]
                // marker is replaced with this row's ID.
                if (hasURLField && !string.IsNullOrEmpty(linkUrl))
                {
                    modalDetail = " onclick=\"window.location.href='" + linkUrl + "'\"";
                    outerDivStyle += ";cursor:pointer";
                }
                else
                if (!string.IsNullOrEmpty(_DetailViewTemplate))
                {
                    modalDetail = " onclick=\"javascript:function showDetailDialog(){SP.UI.ModalDialog.showModalDialog({url:'" + detailUrl.Replace("[id]", lookupValue) + "', title:'Details'})}showDetailDialog();\"";
                    outerDivStyle += ";cursor:pointer";
                }
                // Before the first direct report in Vertical mode, connector divs and an opening
                // wrapper div are emitted; the closing div is added when OnPreRender assembles the
                // output.
                if ((verticalChart) && (boxType == 0) && (nbrDirectReports == 1))
                {
                    hstring = "<div style='border-left:1px solid silver;height:15px;margin-left:28px'></div><div style='width:24px;height:38px;margin-left:28px;float:left;border-left:1px solid silver;border-bottom:1px solid silver'></div><div style='padding-top:9px'>";
                }
                // The photo goes where {Photo} appears, or before the content when there is no
                // {Photo} placeholder.
                if (str.Contains("{Photo}"))
                {
                    str = str.Replace("{Photo}", photoSrc);
                }
                else
                {
                    str = photoSrc + str;
                }
                // With a detail template the outer div carries only the dialog handler; otherwise
                // it carries the postback handler with its hover title.
                if (!string.IsNullOrEmpty(_DetailViewTemplate))
                {
                    hstring += "<div class=" + divClassName + modalDetail + " style='" + outerDivStyle + "'>" + str + "</div>";
                }
                else
                {
                    hstring += "<div class=" + divClassName + modalDetail + " style='" + outerDivStyle + "' " + mainDrillDown.Replace("[drill]", hoverTit) + ">" + str + "</div>";
                }
                if ((verticalChart) && (boxType == 2))
                {
                    hstring += "<div style='border-left:1px solid silver;height:15px;margin-left:28px'></div>";
                }
            }
            return hstring;
        }


        /// <summary>
        /// Loads and lays out the data. Order: require the node and parent columns, settle the
        /// license message, get the table from the list or cache, pick the root, walk the rows
        /// through GetBoxHTML, then assemble HTML for the card modes. Any early return leaves its
        /// message in lit.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (isDisabled) { return; }
            if (trace)
            {
                dmp += "<li><b>PrePrender</b>";
            }
            if (string.IsNullOrEmpty(_NodeColumn))
            {
                lit += "<br>Please define the 'Node' List column!";
                return;
            }
            if (string.IsNullOrEmpty(_ParentColumn))
            {
                lit += "<br>Please define the 'Parent' List column!";
                return;
            }
            // A product key in the application settings under AEOC also stops the evaluation
            // install date from being set.
            string productLicense = System.Configuration.ConfigurationSettings.AppSettings["AEOC"];
            // On first use with no configured key, the install date is set to now. It is only
            // marked dirty for saving when a WebPartManager is found; otherwise it is not
            // persisted and will be set again on the next request.
            if ((InstallDate == DateTime.MinValue) && (string.IsNullOrEmpty(productLicense)))
            {
                try
                {
                    bool inDesignMode = false;
                    var wpmgr = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(this.Page);
                    inDesignMode = (wpmgr != null);
                    InstallDate = System.DateTime.Now;
                    if (inDesignMode)
                    {
                        SetPersonalizationDirty();
                    }
                }
                catch (Exception ex)
                {
                    lit += "Web Part Manager:" + ex.Message;
                }
            }
            int spBuild = SPFarm.Local.BuildVersion.Build;
            if (trace)
            {
                dmp += "<li>SP Version=" + SPVersion + "|Build=" + spBuild;
            }
            // 0 means the evaluation banner is added to lic; 4 means an accepted key or a running
            // evaluation.
            int licStatus = 0;
            // The key is looked up in this order: the LicenseKey property, the AEOC and AEWB
            // application settings, then License.txt in the Features folder.
            string licKey = _LicenseKey;
            if (string.IsNullOrEmpty(licKey)) { licKey = productLicense; }
            if (string.IsNullOrEmpty(licKey))
            {
                licKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            }
            if (string.IsNullOrEmpty(licKey))
            {
                try
                {
                    // The layouts physical path has its \14 segment switched to \15 or \16 to
                    // match the farm. The file is then looked for beside it: for a path ending
                    // \15\TEMPLATE\LAYOUTS, the file is \15\TEMPLATE\Features\DalroZo\License.txt.
                    // Read errors only reach the trace.
                    string liclayouts = System.Web.HttpContext.Current.Server.MapPath("~\\_layouts");
                    if (SPVersion == 15)
                    {
                        liclayouts = liclayouts.Replace("\\14", "\\15");
                    }
                    else
                    if (SPVersion == 16)
                    {
                        liclayouts = liclayouts.Replace("\\14", "\\16");
                    }
                    if (trace)
                    {
                        dmp += "<br>Feature Folder=" + liclayouts;
                    }
                    var loc = liclayouts.LastIndexOf("\\");
                    string licFile = liclayouts.Substring(0, loc) + "\\Features\\DalroZo\\License.txt";
                    if (trace)
                    {
                        dmp += "<br>LicFile=" + licFile;
                    }
                    System.IO.StreamReader sr = new System.IO.StreamReader(licFile);
                    licKey = sr.ReadToEnd();
                    if (trace)
                    {
                        dmp += "<br>LicKey=[hidden]";
                    }
                    sr.Close();
                }
                catch (Exception ex)
                {
                    if (trace)
                    {
                        dmp += "<br>License File Read Error:" + ex.Message;
                    }
                }
            }
            // With no key, the evaluation counts whole days since InstallDate. Example: installed
            // 10 days ago shows 20 days left; after 30 days the expired message stays and
            // licStatus remains 0.
            if (string.IsNullOrEmpty(licKey))
            {
                var tSpan = System.DateTime.Now - _InstallDate;
                if (tSpan.Days > 30)
                {
                    lic = "30 day Evaluation period has expired!";
                }
                else
                {
                    licStatus = 4;
                    licenseInfo = "30 day Evaluation period: " + (30 - tSpan.Days) + " days left";
                }

            }
            else
            {
                try
                {
                    // lic starts as Invalid License Key and is cleared only when every check
                    // passes; any parse or index failure in the key gives License Key Error
                    // instead.
                    licenseInfo = "";
                    lic = "Invalid License Key";
                    var arr = licKey.Split('-');
                    // The key is split on dashes. Its prefix and numeric fields are checked, a
                    // checksum is compared with the sixth field, and a day count from a fixed
                    // start date is compared with the second numeric field.
                    if (((arr[0] == "AEOC") && (arr[1] == "3")) || (arr[0] == "AEWB"))
                    {
                        int l1 = int.Parse(arr[2]);
                        int l2 = int.Parse(arr[3]);
                        int l3 = int.Parse(arr[4]);
                        if ((SPVersion == 16) && (spBuild > 10000) && (l2 < 28130) && (l3 != 11))
                        {
                            lic = "No valid SP 2019 License Key";
                        }
                        else
                        {
                            int ll = ((arr[0][2] - 64) * 1000) + (arr[0][3] - 64);
                            int lc = (l1 + l2 + l3 + ll) % 999;
                            if (arr[0] == "AEWB")
                            {
                                lc = (l1 + l2) % 99;
                            }
                            if (lc == int.Parse(arr[5]))
                            {
                                var startDate = new DateTime(1951, 10, 17);
                                var d = System.DateTime.Now - startDate;
                                int tdays = d.Days;
                                if (tdays <= l2)
                                {
                                    lic = "";
                                    licStatus = 4;
                                    // When the third numeric field is 11, the message shows the
                                    // days remaining.
                                    if (l3 == 11)
                                    {
                                        lic = "Evaluation copy:" + (l2 - tdays) + " days left";
                                    }
                                }
                                else
                                {
                                    lic = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch
                {
                    lic = "<br>License Key Error";
                }
            }
            // Appends the evaluation banner and link whenever no key or evaluation was accepted.
            if (licStatus == 0)
            {
                lic += "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5901'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2022 <a href='http://www.vendor.example'>EXAMPLE VENDOR</a>)";
            }
            // The cache uses three entries per web part ID: the table, the flags string with
            // suffix $, and the SPList with suffix #. The aecache=0 query string removes only the
            // table entry, which is enough to force a reload because only that entry is tested.
            string cacheName = "AEOC" + this.ID;
            bool bypassCache = (System.Web.HttpContext.Current.Request.QueryString["aecache"] == "0");
            if ((bypassCache) && (System.Web.HttpContext.Current.Cache[cacheName] != null))
            {
                System.Web.HttpContext.Current.Cache.Remove(cacheName);
                if (trace)
                {
                    dmp += "<li>Cache flushed";
                }
            }
            // The list is read again when no table is cached or caching is off (CacheDuration 0).
            if ((System.Web.HttpContext.Current.Cache[cacheName] == null) || (_CacheDuration == 0))
            {
                string siteName = _SiteName;
                SPListItemCollection items = null;
                try
                {
                    SPSite site = null;
                    var isExternal = false;
                    SPWeb web = null;
                    if (!string.IsNullOrEmpty(siteName))
                    {
                        if ((siteName.StartsWith("[")) && (siteName.EndsWith("]")))
                        {
                            // If the named query parameter is missing, siteName becomes null, the
                            // following StartsWith throws, and the outer catch reports Site not
                            // found.
                            siteName = System.Web.HttpContext.Current.Request.QueryString[siteName.Substring(1, siteName.Length - 2)];
                        }
                        if (siteName.StartsWith("http"))
                        {
                            isExternal = true;
                            site = new SPSite(siteName);
                            web = site.OpenWeb();
                        }
                        else
                        {
                            site = SPContext.Current.Site;
                            web = site.OpenWeb(siteName);
                        }
                    }
                    else
                    {
                        web = SPContext.Current.Web;
                    }
                    string listName = _ListName;
                    if (!string.IsNullOrEmpty(listName))
                    {
                        try
                        {
                            if ((listName.StartsWith("[")) && (listName.EndsWith("]")))
                            {
                                listName = System.Web.HttpContext.Current.Request.QueryString[listName.Substring(1, listName.Length - 2)];
                            }
                            if (trace)
                            {
                                dmp += "<li>opening List:" + SPHttpUtility.HtmlEncode(listName);
                            }
                            // The list indexer throws for an unknown name; the inner catch then
                            // reports the list as not found and stops.
                            myList = web.Lists[listName];
                            string webParam = "";
                            if (!string.IsNullOrEmpty(siteName))
                            {
                                webParam = "&AEDVSite=" + SPHttpUtility.UrlKeyValueEncode(siteName);
                            }
                            string dvlayouts = "/_layouts/";
                            if (SPVersion >= 15) { dvlayouts = "/_layouts/15/"; }
                            // [id] is left in the URL and replaced with each row's ID in
                            // GetBoxHTML.
                            detailUrl = SPContext.Current.Web.Url + dvlayouts + "AEDetailViewWebpart/AEDetailView.aspx?AEDVList=" + SPHttpUtility.UrlKeyValueEncode(listName) + webParam + "&AEDVId=[id]&AEDVTemplate=DalroZo|" + _DetailViewTemplate;
                            listType = (int)myList.BaseTemplate;
                            listUrl = myList.RootFolder.ServerRelativeUrl;
                            if (trace)
                            {
                                dmp += "<br>List Type=" + listType + "<br>List Title=" + myList.Title + "<br>List URL=" + listUrl + "<br>List View URL=" + myList.DefaultViewUrl;
                            }
                            isExternalList = (listType == (int)SPListTemplateType.ExternalList); // if external List (e.g. SQL Server)
                            hasAttachField = myList.Fields.ContainsField("Attachments");
                            // The photo check uses the column name as configured, while rows are
                            // read through photoField.
                            hasPhotoField = myList.Fields.ContainsField(photoColumn);
                            hasColorField = myList.Fields.ContainsField(colorField);
                            hasURLField = myList.Fields.ContainsField(urlField);
                            if (trace)
                            {
                                dmp += "<br>Photo Column=" + hasPhotoField;
                            }
                            // Flags are joined with pipes and detailUrl comes last. The reader
                            // splits into at most seven parts, so the pipe inside detailUrl's
                            // template parameter survives.
                            string cacheFlags = listType.ToString() + "|" + hasAttachField + "|" + hasPhotoField + "|" + hasColorField + "|" + hasURLField + "|" + listUrl + "|" + detailUrl;
                            string viewName = _ViewName;
                            if (trace)
                            {
                                dmp += "<li>List View=";
                            }
                            if ((viewName.StartsWith("[")) && (viewName.EndsWith("]")))
                            {
                                viewName = System.Web.HttpContext.Current.Request.QueryString[viewName.Substring(1, viewName.Length - 2)];
                            }
                            if (trace)
                            {
                                dmp += SPHttpUtility.HtmlEncode(viewName);
                            }
                            if (!string.IsNullOrEmpty(viewName))
                            {
                                if (trace)
                                {
                                    dmp += "<br>opening View:" + SPHttpUtility.HtmlEncode(viewName);
                                }
                                // Only the view's query is copied into a new SPQuery, so its
                                // filter and sort apply but its row limit and field list are not
                                // copied.
                                var mySPView = myList.Views[viewName];
                                SPQuery q = new SPQuery();
                                q.Query = mySPView.Query;
                                items = myList.GetItems(q);
                            }
                            else
                            {
                                items = myList.Items;
                            }
                            if (trace)
                            {
                                dmp += "<li>Nbr. Items=" + items.Count;
                            }
                            dt = items.GetDataTable();
                            if (_CacheDuration > 0)
                            {
                                // All three entries get the same absolute expiry and no sliding
                                // expiry, so they expire together.
                                System.Web.HttpContext.Current.Cache.Insert(cacheName, dt, null, DateTime.Now.AddMinutes(_CacheDuration), TimeSpan.Zero);
                                System.Web.HttpContext.Current.Cache.Insert(cacheName + "$", cacheFlags, null, DateTime.Now.AddMinutes(_CacheDuration), TimeSpan.Zero);
                                System.Web.HttpContext.Current.Cache.Insert(cacheName + "#", myList, null, DateTime.Now.AddMinutes(_CacheDuration), TimeSpan.Zero);
                                if (trace)
                                {
                                    dmp += "<br>Data added to cache..";
                                }
                            }
                        }
                        catch (Exception myex)
                        {
                            lit += "<br>" + SPHttpUtility.HtmlEncode(listName) + ": Sharepoint List not found!<br>" + SPHttpUtility.HtmlEncode(myex.Message);
                            if (trace)
                            {
                                dmp += "<br>" + myex.StackTrace;
                            }
                            return;
                        }
                    }
                    else
                    {
                        lit = "No Sharepoint List defined!";
                        return;
                    }
                    // Only objects opened here are disposed: the web when a site name was given,
                    // and the site only when it was created from a URL. Context objects are left
                    // alone.
                    if (!string.IsNullOrEmpty(siteName))
                    {
                        if (isExternal)
                        {
                            site.Dispose();
                        }
                        web.Dispose();
                    }
                }
                catch (Exception myex)
                {
                    lit = "<br>Site not found:" + SPHttpUtility.HtmlEncode(siteName);
                    if (trace)
                    {
                        dmp += "|" + SPHttpUtility.HtmlEncode(myex.Message);
                    }
                    return;
                }
            }
            else
            {
                if (trace)
                {
                    dmp += "<li>getting data from cache";
                }
                // A cache hit restores the flags in the order they were written and reuses the
                // cached list object for attachment lookups.
                dt = (DataTable)System.Web.HttpContext.Current.Cache[cacheName];
                string cf = (string)System.Web.HttpContext.Current.Cache[cacheName + "$"];
                if (trace)
                {
                    dmp += "<li>cacheflags=" + cf;
                }
                var arr = cf.Split(new char[] { '|' }, 7);
                listType = int.Parse(arr[0]);
                isExternalList = (listType == (int)SPListTemplateType.ExternalList);
                if (trace)
                {
                    dmp += "<li>ListType=" + listType;
                }
                hasAttachField = (arr[1] == "True");
                hasPhotoField = (arr[2] == "True");
                hasColorField = (arr[3] == "True");
                hasURLField = (arr[4] == "True");
                listUrl = arr[5];
                detailUrl = arr[6];
                myList = (SPList)System.Web.HttpContext.Current.Cache[cacheName + "#"];
            }
            try
            {
                if (fullTrace)
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        dmp += "<br>- DT Column=" + col.ColumnName;
                    }
                }
                parentColumn = _ParentColumn.Replace(" ", "_x0020_");
                nodeColumn = _NodeColumn.Replace(" ", "_x0020_");
                // Root precedence: connected field value, then the rootuser query parameter, then
                // the RootUser property. A card-mode postback can still override it below.
                rootNode = _RootUser.ToLower();
                if (!string.IsNullOrEmpty(myConnField))
                {
                    rootNode = myConnField.ToLower();
                }
                else
                if (System.Web.HttpContext.Current.Request.QueryString["rootuser"] != null)
                {
                    rootNode = System.Web.HttpContext.Current.Request.QueryString["rootuser"].ToLower();
                }
                // current becomes the signed-in user's display name, lowercased; with no user it
                // stays as current.
                if (rootNode == "current")
                {
                    SPUser currUser = SPContext.Current.Web.CurrentUser;
                    if (currUser != null)
                    {
                        rootNode = currUser.Name.ToLower();
                    }
                    if (trace)
                    {
                        dmp += "<li>CurrentUser=" + rootNode;
                    }
                }
                string heading = "";
                string directReports = "";
                string mgrHeading = "";
                string mgrName = "";
                if (trace)
                {
                    dmp += "<li>Parent=" + parentColumn + "<li>Node=" + nodeColumn + "<li>Root=" + SPHttpUtility.HtmlEncode(rootNode);
                }

                // Sorting by the parent column fixes the iteration order, and with it the order of
                // direct-report boxes and chart rows.
                dataView = new DataView(dt);
                dataView.Sort = parentColumn;
                // Card-mode re-rooting: when this part raised the postback and sent a node name,
                // that name becomes the root.
                if (this.Page.IsPostBack && !googleChart)
                {
                    var evt = System.Web.HttpContext.Current.Request["__EVENTTARGET"];
                    var arg = System.Web.HttpUtility.UrlDecode(this.Page.Request["__EVENTARGUMENT"]);
                    if (trace)
                    {
                        dmp += "<li>Postback:" + SPHttpUtility.HtmlEncode(arg);
                    }
                    if ((evt.Contains(this.ID)) && (!string.IsNullOrEmpty(arg)))
                    {
                        rootNode = arg.ToLower();
                    }
                }
                foreach (DataRowView dr in dataView)
                {
                    if (dr[nodeColumn] != null)
                    {
                        // Single quotes are removed from names because the names end up inside
                        // JavaScript string literals.
                        string rep = dr[nodeColumn].ToString().Replace("'", "");
                        string mgr = "";
                        if (dr[parentColumn] != null)
                        {
                            mgr = dr[parentColumn].ToString().Replace("'", "");
                        }
                        if (trace)
                        {
                            string rid = "";
                            if (!isExternalList)
                            {
                                rid = dr["ID"].ToString();
                            }
                            dmp += "<li><b>" + rid + "</b>:" + rep + "|Mgr=" + mgr;
                        }
                        // In Chart mode with a root set, the root row loses its parent so it
                        // becomes a top node, and any other row without a parent is skipped.
                        if ((googleChart) && !string.IsNullOrEmpty(rootNode))
                        {
                            if (rep.ToLower() == rootNode)
                            {
                                mgr = "";
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(mgr))
                                {
                                    continue;
                                }
                            }
                        }
                        if (googleChart)
                        {
                            // Multi-user parents look like 1;#Ann;#2;#Bob. Splitting on # and
                            // trimming gives 1, Ann, 2, Bob; the numeric ids are dropped, and one
                            // chart row is added under each name. The node id gets the count
                            // appended so the copies stay distinct.
                            if (mgr.Contains(";#"))
                            {
                                if (trace)
                                {
                                    dmp += "<br>Multiuser: ";
                                }
                                var arrMgr = mgr.Split('#');
                                foreach (string m in arrMgr)
                                {
                                    var mn = m.TrimEnd(';', '#');
                                    if (trace)
                                    {
                                        dmp += "|" + mn;
                                    }
                                    int im = 0;
                                    if (!int.TryParse(mn, out im))
                                    { // only real names
                                        GetBoxHTML(dr, rep + count, mn, 0);
                                        count++;
                                    }
                                }
                            }
                            else if (_DirectReportsOnly)
                            {
                                if (rep.ToLower() == rootNode)
                                {
                                    GetBoxHTML(dr, rep, mgr, 1);
                                }
                                else if (mgr.ToLower() == rootNode)
                                {
                                    GetBoxHTML(dr, rep, mgr, 0);
                                    Nodes.Add(rep.ToLower());
                                }
                            }
                            else
                            {
                                GetBoxHTML(dr, rep, mgr, 0);
                            }
                        }
                        else if (rep.ToLower() == rootNode)
                        {
                            if (trace)
                            {
                                dmp += "|<font color=cyan>ROOT</font>";
                            }
                            heading = GetBoxHTML(dr, rep, mgr, 1);
                            mgrName = mgr;
                        }
                        else if (mgr.ToLower() == rootNode)
                        {
                            if (trace)
                            {
                                dmp += "|<font color=red>DREP</font>";
                            }
                            directReports += GetBoxHTML(dr, rep, mgr, 0);
                        }
                        else if (rep.ToLower() == mgr.ToLower())
                        {
                            if (trace)
                            {
                                dmp += "|<font color=green>MANG</font>";
                            }
                            mgrHeading = GetBoxHTML(dr, rep, mgr, 2);
                        }
                        // Counted for every row with a node value, whether or not it produced a
                        // box.
                        count++;
                    }
                }
                // In Chart mode, this pass adds exactly one more level: the rows whose parent is a
                // recorded direct report.
                if (googleChart)
                {
                    // second run to get second level 
                    foreach (DataRowView dr in dataView)
                    {
                        if (dr[nodeColumn] != null)
                        {
                            if (dr[parentColumn] != null)
                            {
                                string mgr = dr[parentColumn].ToString().Replace("'", "");
                                string rep = dr[nodeColumn].ToString().Replace("'", "");
                                if (Nodes.Contains(mgr.ToLower()))
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>SubReport found..";
                                    }
                                    // second level report found
                                    GetBoxHTML(dr, rep, mgr, 0);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no row listed as its own parent, the manager box is taken from the
                    // first row whose node equals the root's parent.
                    if (string.IsNullOrEmpty(mgrHeading))
                    {
                        foreach (DataRowView dr in dataView)
                        {
                            if (dr[nodeColumn] != null)
                            {
                                string rep = dr[nodeColumn].ToString().Replace("'", "");
                                if (rep.ToLower() == mgrName.ToLower())
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>Manager found..";
                                    }
                                    mgrHeading = GetBoxHTML(dr, rep, mgrName, 2);
                                    break;
                                }
                            }
                        }
                    }
                    // Card output order: manager, root, connector line (Cards mode only), then the
                    // direct reports and a closing div. That div closes either the centred wrapper
                    // or the Vertical wrapper opened before the first report.
                    lit += mgrHeading;
                    lit += heading;
                    if (!verticalChart)
                    {
                        lit += "<div style='border-left:" + lineWidth + "px solid;height:15px;width:3px;margin-left:auto;margin-right:auto'></div><div style='text-align:center;border-top:" + lineWidth + "px solid silver;padding-top:9px'>";
                    }
                    lit += directReports;
                    lit += "</div>";
                }
                if (trace)
                {
                    dmp += "<li>Count=" + count;
                    if (googleChart) { dmp += "<li>Data=" + rowData; }
                }
                if (count > 0)
                {
                    dataOK = true;
                }
            }
            catch (Exception myex)
            {
                lit += "<br>Data Source Error: " + myex.Message;
                if (trace)
                {
                    dmp += "<li>" + myex.StackTrace;
                }
            }
        }
        /// <summary>
        /// Builds the chart script when data exists, optionally wraps everything for printing, then
        /// writes content, license text, trace and CSS in that order.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) { return; }
            if (trace)
            {
                dmp += "<li><b>RENDER</b>";
            }
            if ((googleChart) && (dataOK))
            {
                // The loader comes from the public Google Charts CDN. The callback name carries
                // the instance suffix so several charts on one page do not overwrite each other's
                // function.
                lit += "<script type='text/javascript' src='https://www.gstatic.com/charts/loader.js'></script>\n";
                lit += "<script type='text/javascript'>\n";
                lit += "  google.charts.load('current', {packages:['orgchart']});\n";
                lit += "  google.charts.setOnLoadCallback(drawChart" + currentInstance + ");\n";
                lit += "  function drawChart" + currentInstance + "() {\n";
                lit += "    var data = new google.visualization.DataTable();\n";
                lit += "    data.addColumn('string', 'Name');\n";
                lit += "    data.addColumn('string', 'Parent');\n";
                lit += "    data.addColumn('string', 'Tooltip');\n";
                lit += "    data.addRows([" + rowData + "]);\n";
                // Row properties follow addRows so every index they refer to already exists.
                lit += rowProperties;
                lit += "    var chart = new google.visualization.OrgChart(document.getElementById('orgchart" + currentInstance + "'));\n";
                string nodeClass = "";
                // NodeCSS replaces the chart's default node class with AENodeClass, whose style is
                // written in the closing style block.
                if (!string.IsNullOrEmpty(_NodeCSS))
                {
                    nodeClass = "nodeClass:'AENodeClass', ";
                    cssStyle = cssStyle + " .AENodeClass {cursor:default;" + _NodeCSS + "}";
                }
                string nodeCollapse = "";
                if (_NodeCollapse)
                {
                    nodeCollapse = "allowCollapse:true, ";
                }
                else
                {
                    cssStyle += " .google-visualization-orgchart-nodesel {border:none}";
                }
                lit += "    chart.draw(data, {allowHtml:true, " + nodeCollapse + nodeClass + "size:'" + _NodeSize + "'});\n";
                // Collapsing every row on load happens only when collapsing is enabled and the
                // showcollapsed option is 1.
                if ((_NodeCollapse) && (showCollapsed))
                {
                    lit += "    for (var i=0; i<data.getNumberOfRows(); i++) {chart.collapse(i, true);}\n";
                }
                lit += "  }\n";
                lit += "</script>\n";
                // Font size for the chart container: 17px for small, 16px for medium and 13px for
                // large.
                int fontSize = 16;
                if (_NodeSize == ChartSizeOption.large)
                {
                    fontSize = 13;
                }
                else if (_NodeSize == ChartSizeOption.small)
                {
                    fontSize = 17;
                }
                lit += "<div id='orgchart" + currentInstance + "' class=AEOCcontainer style='font-size:" + fontSize + "px'></div>";
            }
            if ((_PrintButton))
            {
                // The whole output is wrapped in a div with id AEOCcontainer, whose inner HTML the
                // print function copies into a new window.
                lit = "<div id='AEOCcontainer'>" + lit + "</div>";
                lit += "<img src='/_layouts/images/rect.gif' alt=''>&nbsp;" +
                        "<a class='ms-addnew' ID='print' href='javascript:printOrgchart(\"AEOCcontainer\");'>" + printButtonCaption + "</a>&nbsp;&nbsp;";
                string printScript = "<script type='text/javascript'>";
                // The Chrome variant writes a minimal page and prints and closes once it loads.
                // The other variant copies the current page's head into the new window and prints
                // at once.
                if (chromeBrowser)
                {
                    printScript += @"function printOrgchart(wpid) {
                      let printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');
                      let wpData = document.getElementById(wpid).innerHTML;

                      printWindow.document.write('<html><head><title>Orgchart</title>[css]</head><body>[tit]<div class=ms-WPBody>');
                      printWindow.document.write(wpData);
                      printWindow.document.write('</div></body></html>');
                      printWindow.document.close();
                      printWindow.focus();
                      
                      printWindow.onload = function() {
                        printWindow.print();
                        printWindow.close();
                      }
                    }</script>";
                }
                else
                {
                    printScript += @"function printOrgchart(wpid) {
                      var printingHTML = '<HTML><HEAD>\n';
                      if (document.getElementsByTagName != null) {
                        var HeadData= document.getElementsByTagName('HEAD');
                        if (HeadData.length > 0)
                        printingHTML += HeadData[0].innerHTML;
                      }
                      printingHTML += '\n</HEAD><BODY style=\""background-color:white\"">\n';
                      printingHTML += '[css]';
                      printingHTML += '[tit]';
                      printingHTML += '<div class=ms-WPBody>';
                      var wpData = document.getElementById(wpid).innerHTML;
                      printingHTML += wpData;
                      printingHTML += '</div></BO';
                      printingHTML += 'DY></HTML>';
                      var uniqueName = new Date();
                      var windowName = 'PrintWebPart' + uniqueName.getTime();
                      var printWindow = window.open('',windowName,'toolbar,width=800,height=600,scrollbars,resizable,menubar');
                      printWindow.document.open();
                      printWindow.document.write(printingHTML);
                      printWindow.document.close();
                      printWindow.focus();
                      printWindow.print();
                    }</script>";
                }
                // [tit] becomes the web part title as a heading. The [css] replacement then runs
                // over all of lit and inserts a style block with a base font and any printcss
                // rules.
                lit += printScript.Replace("[tit]", "<p style=\"font-size:21px;font-weight:bold\">" + this.Title + "</p>");
                string css = "<style>BODY * {font-family:Segoe UI;font-size:8pt} " + printCss + "</style>";
                lit = lit.Replace("[css]", css);
            }
            // lit goes out first, then any license message, then the trace list, so messages
            // appear below the chart.
            writer.Write(lit);
            if (lic != "")
            {
                writer.Write("<br>" + lic);
            }
            if (trace)
            {
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
            }
            if (googleChart)
            {
                // This override is appended at render time so it comes after the other accumulated
                // rules in the one style block.
                cssStyle += " .google-visualization-orgchart-nodesel {border:none;background-color:#ddd !important;background:inherit}";
            }
            if (!string.IsNullOrEmpty(cssStyle))
            {
                writer.Write("<style>" + cssStyle + "</style>");
            }
        }
    }
}
