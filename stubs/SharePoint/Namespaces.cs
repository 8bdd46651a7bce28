// Stand-in for SharePoint namespaces that the part only imports: one empty type each, so the imports resolve.
namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflow { }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPWebPartManager { }
}

namespace Microsoft.SharePoint.WebPartPages.Communication
{
    public interface ICellProvider { }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl { }
}
