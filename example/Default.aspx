<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="DalroZo" %>
<%@ Register TagPrefix="ae" Namespace="DalroZo" Assembly="DalroZo" %>
<script runat="server">
    // The host's tool pane: with ?ToolPaneView=2 the part's editor parts are rendered below it.
    void Page_PreRenderComplete(object sender, EventArgs e)
    {
        if (Request.QueryString["ToolPaneView"] != "2") { return; }
        var html = new System.IO.StringWriter();
        foreach (EditorPart editor in OrgChart.CreateEditorParts())
        {
            editor.RenderControl(new HtmlTextWriter(html));
        }
        ToolPane.Text = html.ToString();
    }
</script>
<html>
<head runat="server"><title>Org Chart</title></head>
<body>
<form runat="server">
<wp:WebPartManager ID="Manager" runat="server" />
<ae:CalvoTix ID="OrgChart" runat="server" Title="Org Chart" ListName="Staff" NodeColumn="Title" ParentColumn="Manager"
    RootUser="Bob Stone" ChartType="Cards" NodeCollapse="true" PrintButton="true"
    Template="<b>{Title}</b><br>{JobTitle}<br>{mail:Email}{phone:Phone} [{Dept}]" />
<asp:Literal ID="ToolPane" runat="server" />
</form>
</body>
</html>
