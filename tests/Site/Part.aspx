<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="DalroZo" %>
<%@ Register TagPrefix="ae" Namespace="DalroZo" Assembly="DalroZo" %>
<script runat="server">
    // Test page: each query parameter named after a property of the part sets it, after the saved
    // personalization; ?connect=Name connects a field provider that sends Name, as a host does.
    class FieldProvider : IWebPartField
    {
        public string Value;
        public void GetFieldValue(FieldCallback callback) { callback(Value); }
        public System.ComponentModel.PropertyDescriptor Schema { get { return null; } }
    }

    void Page_Load(object sender, EventArgs e)
    {
        foreach (string key in Request.QueryString.AllKeys)
        {
            var property = System.ComponentModel.TypeDescriptor.GetProperties(OrgChart)[key];
            if (property != null)
            {
                property.SetValue(OrgChart, property.Converter.ConvertFromInvariantString(Request.QueryString[key]));
            }
        }
        if (Request.QueryString["connect"] != null)
        {
            OrgChart.SetConnectionInterface(new FieldProvider { Value = Request.QueryString["connect"] });
        }
    }
</script>
<html>
<head runat="server"><title>Part</title></head>
<body>
<form runat="server">
<wp:WebPartManager ID="Manager" runat="server" />
<ae:CalvoTix ID="OrgChart" runat="server" ListName="Staff" NodeColumn="Title" ParentColumn="Manager" RootUser="Bob Stone" Template="{Title}" />
</form>
</body>
</html>
