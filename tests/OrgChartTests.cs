/*
 * xUnit tests of the org chart web part, all run against the one ExampleHost that IClassFixture
 * shares across the class. Each test fetches or posts a page and checks the rendered HTML, either
 * by substring or through the regex helpers. Part builds the Part.aspx query that sets the part's
 * properties. Boxes reads the card and vertical layouts, and Rows reads the Google chart's data
 * rows. The host's personalization store lives for the whole class, and the licence test edits
 * that file directly.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DalroZo.Tests;

/// <summary>The part's jobs, read from the pages of the example host as a browser gets them.</summary>
public class OrgChartTests : IClassFixture<ExampleHost>
{
    readonly ExampleHost host;

    public OrgChartTests(ExampleHost host)
    {
        this.host = host;
    }

    /// <summary>The test page with the part's properties set: "Name=value" each.</summary>
    static string Part(params string[] settings)
    {
        // Each setting is split at its first '=' and only the value is escaped. For example,
        // "Options=lines=3|css=a" becomes "Options=lines%3D3%7Ccss%3Da", and "RootUser=" gives an
        // empty value.
        return "Part.aspx?" + string.Join("&", settings.Select(s => s[..s.IndexOf('=')] + "=" + Uri.EscapeDataString(s[(s.IndexOf('=') + 1)..])));
    }

    /// <summary>The card boxes in page order: their kind (root, manager, directreport) and the person.</summary>
    static List<string> Boxes(string page)
    {
        // Captures the kind after AEOCL and the first text after an optional img and b tag. For
        // example, <div class=AEOCLroot style=x><img src=y><b>Bob Stone gives "root:Bob Stone".
        return Regex.Matches(page, @"<div class=AEOCL(\w+)[^>]*>(?:<img [^>]*>)?(?:<b>)?([^<]+)")
            .Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value).ToList();
    }

    /// <summary>The Google chart's rows: node, parent and tooltip.</summary>
    static List<string[]> Rows(string page)
    {
        // Matches a row literal such as [{v:'dan ruiz', f:'markup'},'bob stone', 'tip'] and yields
        // id, parent and tooltip. The lazy f part stops at the first closing quote and brace.
        return Regex.Matches(page, @"\[\{v:'([^']*)', f:'.*?'\},'([^']*)', '([^']*)'\]")
            .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }).ToList();
    }

    [Fact]
    public void CardsChart_ShowsManagerAboveRootAndDirectReportsBelow()
    {
        string page = host.Get("Default.aspx");
        // The default page's card chart puts the root's manager first, then the root, then its
        // direct reports in list order.
        Assert.Equal(new[] { "manager:Ann Lee", "root:Bob Stone", "directreport:Dan Ruiz", "directreport:Eve Park" }, Boxes(page));
        // The down arrow marks Dan, who has reports of his own, and not Eve.
        Assert.Single(Regex.Matches(page, "ArrowDown.svg"));
        Assert.True(page.IndexOf("Dan Ruiz") < page.IndexOf("ArrowDown.svg") && page.IndexOf("ArrowDown.svg") < page.IndexOf("Eve Park"));
        // Mail and phone icons come from the _layouts/15 image path, and the department shows as
        // the box footer.
        Assert.Contains("<a href='mailto:bob.stone@example.com'><img src='/_layouts/15/images/DalroZo/mail.png'", page);
        Assert.Contains("/_layouts/15/images/DalroZo/phone.png' border=0 width=16 style='vertical-align:text-bottom' title='phone number'>&nbsp;555-0102", page);
        Assert.Contains("<p class=AEOCfooter style='padding-top:6px'>Sales</p></div>", page);
        // Item values are shown as text, not read as markup.
        Assert.Contains(">Head of R&amp;D &lt;acting&gt;</div>", host.Get(Part("SiteName=hr", "ListName=People", "ParentColumn=Boss",
            "RootUser=Lia Hart", "Template={Role}")));
    }

    [Fact]
    public void VerticalChart_ShowsTheSamePeopleWithConnectorLines()
    {
        string page = host.Get(Part("ChartType=Vertical"));
        Assert.Equal(new[] { "manager:Ann Lee", "root:Bob Stone", "directreport:Dan Ruiz", "directreport:Eve Park" }, Boxes(page));
        // The vertical layout draws a 15px left-border line above the root and indents the direct
        // reports beneath a bottom border.
        Assert.Contains("width:320px;min-height:50px;padding:8px;background-color:#f3f3f3", page);
        Assert.Contains("<div style='border-left:1px solid silver;height:15px;margin-left:28px'></div><div class=AEOCLroot", page);
        Assert.Contains("border-bottom:1px solid silver'></div><div style='padding-top:9px'><div class=AEOCLdirectreport style=';width:250px;min-height:46px;margin:0 10px 4px 50px", page);
    }

    [Fact]
    public void GoogleChart_HasARowPerPerson()
    {
        string page = host.Get(Part("ChartType=Chart"));
        Assert.Contains("google.charts.load('current', {packages:['orgchart']});", page);
        // Direct reports only: the root, its reports and their reports.
        Assert.Equal(new[] { "bob stone:", "dan ruiz:bob stone", "eve park:bob stone", "hank moss:dan ruiz", "ivy chen:dan ruiz" },
            Rows(page).Select(r => r[0] + ":" + r[1]).OrderBy(r => r));
        // With DirectReportsOnly=false and an empty RootUser, the chart has nine rows.
        Assert.Equal(9, Rows(host.Get(Part("ChartType=Chart", "DirectReportsOnly=false", "RootUser="))).Count);
    }

    [Fact]
    public void GoogleChart_NodeOptions()
    {
        string page = host.Get(Part("ChartType=Chart", "NodeSize=large", "NodeCollapse=true", "TooltipColumn=JobTitle",
            "Options=showcollapsed=1|levelcolors=red,green,blue"));
        // levelcolors gives one colour per depth: the root red, its reports green, their reports
        // blue, each set through setRowProperty at that row's index.
        Assert.Contains("chart.draw(data, {allowHtml:true, allowCollapse:true, nodeClass:'AENodeClass', size:'large'});", page);
        Assert.Contains("for (var i=0; i<data.getNumberOfRows(); i++) {chart.collapse(i, true);}", page);
        // A large node size gives boxes a 13px font.
        Assert.Contains("style='font-size:13px'", page);
        var rows = Rows(page);
        Assert.Equal("VP Sales", rows.Single(r => r[0] == "bob stone")[2]);
        Assert.Contains("data.setRowProperty(" + rows.FindIndex(r => r[0] == "bob stone") + ",'style', ';background:red');", page);
        Assert.Contains("data.setRowProperty(" + rows.FindIndex(r => r[0] == "dan ruiz") + ",'style', ';background:green');", page);
        Assert.Contains("data.setRowProperty(" + rows.FindIndex(r => r[0] == "hank moss") + ",'style', ';background:blue');", page);
        // A tooltip with an apostrophe stays one script string; item values in a box are text.
        page = host.Get(Part("ChartType=Chart", "SiteName=hr", "ListName=People", "ParentColumn=Boss", "RootUser=Lia Hart",
            "Template={Role}", "TooltipColumn=Role"));
        Assert.Equal("Lia\\u0027s deputy", Rows(page).Single(r => r[0] == "max bell")[2]);
        Assert.Contains("f:'Head of R&amp;D &lt;acting&gt;'", page);
    }

    [Fact]
    public void GoogleChart_MultiPersonParentGivesABoxUnderEach()
    {
        // Ned's Boss value names two people, so he gets a row under each, with different node ids.
        var rows = Rows(host.Get(Part("ChartType=Chart", "SiteName=hr", "ListName=People", "ParentColumn=Boss", "RootUser=", "DirectReportsOnly=false")));
        var ned = rows.Where(r => r[0].StartsWith("ned ford")).ToList();
        Assert.Equal(new[] { "lia hart", "max bell" }, ned.Select(r => r[1]).OrderBy(p => p));
        Assert.NotEqual(ned[0][0], ned[1][0]);
    }

    [Fact]
    public void GoogleChart_OnSharePoint2010OtherBrowsersGetIE10Mode()
    {
        // On the sp2010 page, the IE 11 agent and a missing agent both get IE=10 mode while Chrome
        // does not, and images use /_layouts/images without the 15.
        Assert.Contains("IE=10", host.Get("sp2010/" + Part("ChartType=Chart"), ExampleHost.OtherAgent));
        Assert.Contains("IE=10", host.Get("sp2010/" + Part("ChartType=Chart"), null));
        Assert.DoesNotContain("IE=10", host.Get("sp2010/" + Part("ChartType=Chart")));
        Assert.Contains("/_layouts/images/DalroZo/ArrowUp.svg", host.Get("sp2010/" + Part()));
    }

    [Fact]
    public void RootChoice_FromQueryCurrentUserAndConnectedProvider()
    {
        // A lower-case rootuser query value still selects Dan, and the boxes keep the list's
        // casing.
        Assert.Equal(new[] { "manager:Bob Stone", "root:Dan Ruiz", "directreport:Hank Moss", "directreport:Ivy Chen" },
            Boxes(host.Get("Default.aspx?rootuser=dan%20ruiz")));
        // RootUser=current roots the chart at the current user, which the SPWeb stub reads from
        // the SharePoint.CurrentUser appSetting.
        Assert.Contains("root:Carol King", Boxes(host.Get(Part("RootUser=current"))));
        // The connect value wins over the rootuser query value.
        Assert.Contains("root:Eve Park", Boxes(host.Get(Part("connect=Eve Park", "rootuser=dan ruiz"))));
    }

    [Fact]
    public void RootChoice_ClickOnABoxDrillsDown()
    {
        string page = host.Get("Default.aspx");
        // Each box posts back to the part's id, OrgChart, with the person's name as the argument.
        Assert.Contains("onclick=\"javascript:__doPostBack('OrgChart','Dan Ruiz')\"", page);
        var form = new Dictionary<string, string>
        {
            ["__VIEWSTATE"] = Regex.Match(page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value,
            ["__EVENTTARGET"] = "OrgChart",
            ["__EVENTARGUMENT"] = "Dan Ruiz",
        };
        Assert.Equal(new[] { "manager:Bob Stone", "root:Dan Ruiz", "directreport:Hank Moss", "directreport:Ivy Chen" },
            Boxes(host.Post("Default.aspx", form)));
        // A postback aimed at another target is ignored, so the default root Bob returns.
        form["__EVENTTARGET"] = "Elsewhere";
        Assert.Contains("root:Bob Stone", Boxes(host.Post("Default.aspx", form)));
    }

    [Fact]
    public void BoxDetails_PhotosColorsLinksAndDetailView()
    {
        // The default photo is 50 high; PhotoHeight=60 yields height=70.
        Assert.Contains("<img class=AEOCphoto style='float:right' height=50 src='/Lists/Staff/Photos/bob.png'>", host.Get("Default.aspx"));
        Assert.Contains("height=70 src='/Lists/Staff/Photos/bob.png'", host.Get(Part("PhotoHeight=60")));
        // An empty photocolumn falls back to the item's attachments, here those of Eve's item 5.
        Assert.Contains("src='/Lists/Staff/Attachments/5/eve.png'", host.Get(Part("Options=photocolumn=")));
        string pictures = host.Get(Part("ListName=Pictures", "RootUser=Lia Hart"));
        Assert.Contains("src='/Lists/Pictures/lia.png'", pictures);
        Assert.Contains("src='/Lists/Pictures/max.png'", pictures);
        string people = host.Get(Part("SiteName=hr", "ListName=People", "ParentColumn=Boss", "RootUser=Lia Hart", "Options=urlcolumn=Link"));
        // With urlcolumn=Link, a box navigates to that item's link on click.
        Assert.Matches("<div class=AEOCLdirectreport onclick=\"window.location.href='http://intranet.example/max'\" style='[^']*;background:#ffcc00[^']*'", people);
        // The detail view link carries the list, the item id and the template.
        Assert.Contains("/_layouts/15/AEDetailViewWebpart/AEDetailView.aspx?AEDVList=Staff&AEDVId=4&AEDVTemplate=DalroZo|Card'",
            host.Get(Part("DetailViewTemplate=Card")));
    }

    [Fact]
    public void DataSource_SubSiteSiteUrlAndView()
    {
        string[] people = { "ParentColumn=Boss", "ListName=People", "RootUser=Lia Hart" };
        Assert.Equal(new[] { "root:Lia Hart", "directreport:Max Bell" }, Boxes(host.Get(Part(people.Append("SiteName=hr").ToArray()))));
        // [site] in SiteName is replaced by the site query parameter, here the absolute URL of the
        // hr sub-site on the host's port.
        Assert.Equal(new[] { "root:Lia Hart", "directreport:Max Bell" },
            Boxes(host.Get(Part(people.Append("SiteName=[site]").ToArray()) + "&site=http://127.0.0.1:" + host.Port + "/hr")));
        // The Sales view's query leaves Ann Lee out, so no manager box appears.
        Assert.Equal(new[] { "root:Bob Stone", "directreport:Dan Ruiz", "directreport:Eve Park" }, Boxes(host.Get(Part("ViewName=Sales"))));
    }

    [Fact]
    public void DataSource_CacheAndItsBypass()
    {
        string cached = Part("CacheDuration=5", "Options=trace=1|photocolumn=", "DetailViewTemplate=Card");
        // aecache=0 bypasses the cache here and flushes it at the end; trace=1 prints the cache
        // messages that are checked.
        Assert.Contains("Data added to cache..", host.Get(cached + "&aecache=0"));
        string second = host.Get(cached);
        Assert.Contains("getting data from cache", second);
        Assert.Contains("root:Bob Stone", Boxes(second));
        // Served from the cache, the boxes still have their attachment photos and detail view links.
        Assert.Contains("src='/Lists/Staff/Attachments/5/eve.png'", second);
        Assert.Contains("AEDVList=Staff&AEDVId=4&AEDVTemplate=DalroZo|Card'", second);
        string pictures = Part("CacheDuration=5", "ListName=Pictures", "RootUser=Lia Hart");
        host.Get(pictures + "&aecache=0");
        // A picture library served from the cache keeps its photo links too.
        Assert.Contains("src='/Lists/Pictures/max.png'", host.Get(pictures));
        string flushed = host.Get(cached + "&aecache=0");
        Assert.Contains("Cache flushed", flushed);
        Assert.Contains("Data added to cache..", flushed);
    }

    [Fact]
    public void PrintButton_CaptionAndPrintCss()
    {
        string[] print = { "PrintButton=true", "Options=print=Print me|printcss=.AEOC{color:red}" };
        string page = host.Get(Part(print));
        Assert.Contains("<div id='AEOCcontainer'>", page);
        Assert.Contains("href='javascript:printOrgchart(\"AEOCcontainer\");'>Print me</a>", page);
        Assert.Contains("<style>BODY * {font-family:Segoe UI;font-size:8pt} .AEOC{color:red}</style>", page);
        Assert.Contains("let printWindow = window.open", page);
        // The Internet Explorer agent gets the print CSS through the printingHTML script branch.
        Assert.Contains("printingHTML += '<style>BODY * {font-family:Segoe UI;font-size:8pt} .AEOC{color:red}</style>';", host.Get(Part(print), ExampleHost.OtherAgent));
    }

    [Fact]
    public void Licence_EvaluationPeriodCountsDownFromTheFirstView()
    {
        // ToolPaneView=2 shows the licence notice. The fixture's startup made the first view and
        // recorded the install date, so 30 days remain.
        Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", host.Get("Default.aspx?ToolPaneView=2"));
        string store = Path.Combine(host.Site, "App_Data", "Personalization.xml");
        var saved = XElement.Load(store);
        // Writing an install date ten days back, in invariant culture, leaves 20 days.
        saved.Elements("Part").Single(p => (string)p.Attribute("Page") == "~/Default.aspx").Element("InstallDate")!.Value =
            DateTime.Now.AddDays(-10).ToString(CultureInfo.InvariantCulture);
        saved.Save(store);
        Assert.Contains("30 day Evaluation period: 20 days left", host.Get("Default.aspx?ToolPaneView=2"));
    }

    /// <summary>
    /// An old install date expires the evaluation, and each malformed or mismatched key gives its
    /// own message; all four cases also show the Evaluation Version notice.
    /// </summary>
    [Theory]
    [InlineData("InstallDate=2020-01-01", "30 day Evaluation period has expired!")]
    [InlineData("LicenseKey=AEOC-3-1-30000-3-4", "Invalid License Key")]
    [InlineData("LicenseKey=AEOC-3-1-2-3-4", "No valid SP 2019 License Key")]
    [InlineData("LicenseKey=AEOC-3", "License Key Error")]
    public void Licence_ExpiryAndKeyErrorsShowTheEvaluationNotice(string setting, string message)
    {
        string page = host.Get(Part(setting));
        Assert.Contains(message, page);
        Assert.Contains("<font color=#cc0000>Evaluation Version</font>", page);
    }

    [Fact]
    public void Options_TraceCssClassLinesWidthRtlAndTarget()
    {
        string page = host.Get(Part("Options=trace=1|css=.q{color:red}|wpclass=myclass|lines=3|drboxwidth=300"));
        Assert.Contains("<div id=\"OrgChart\" class=\"myclass\">", page);
        Assert.Contains("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'><li>", page);
        Assert.Contains("<style>.q{color:red}</style>", page);
        Assert.Contains("<div style='border-left:3px solid;height:15px", page);
        // drboxwidth=300 sets the direct-report box width, and lines=3 thickens the connectors.
        Assert.Contains("<div class=AEOCLdirectreport style=';width:300px;", page);
        Assert.Contains(".AEOCphoto {float:left;height:40px}", host.Get(Part("ChartType=Chart")));
        // rtl=1 floats photos right instead of left.
        Assert.Contains(".AEOCphoto {float:right;height:40px}", host.Get(Part("ChartType=Chart", "Options=rtl=1")));
        Assert.Contains("<a href=http://intranet.example/max  target=_blank>Max page</a>", host.Get(Part("ChartType=Chart", "SiteName=hr",
            "ListName=People", "ParentColumn=Boss", "RootUser=Lia Hart", "Template={Link}", "Options=target=1")));
    }

    [Fact]
    public void Options_DisabledByQueryOrTitle()
    {
        // AEdisabled=1 in the query, or a title ending in /disabled, removes the part's output
        // entirely.
        Assert.DoesNotContain("AEOC", host.Get("Default.aspx?AEdisabled=1"));
        Assert.DoesNotContain("AEOC", host.Get(Part("Title=Org Chart/disabled")));
    }

    /// <summary>
    /// Messages are HTML-encoded, hence &amp;#39;; a Boss parent column on the Staff list ends in a
    /// data source error.
    /// </summary>
    [Theory]
    [InlineData("NodeColumn=", "Please define the 'Node' List column!")]
    [InlineData("ParentColumn=", "Please define the 'Parent' List column!")]
    [InlineData("ListName=", "No Sharepoint List defined!")]
    [InlineData("ListName=Nope", "<br>Nope: Sharepoint List not found!<br>List &#39;Nope&#39; does not exist")]
    [InlineData("ViewName=Nope", "<br>Staff: Sharepoint List not found!<br>View &#39;Nope&#39; does not exist.")]
    [InlineData("SiteName=nowhere", "<br>Site not found:nowhere")]
    [InlineData("ParentColumn=Boss", "<br>Data Source Error: ")]
    public void Errors_ShowTheirMessage(string setting, string message)
    {
        Assert.Contains(message, host.Get(Part(setting)));
    }
}
