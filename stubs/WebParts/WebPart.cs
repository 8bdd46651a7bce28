// Stand-in for the parts of ASP.NET's web-part framework that Mono's System.Web lacks: a WebPart that
// renders as a Panel, with editor parts and personalization through the page's WebPartManager, and
// the ConnectionConsumer attribute. Compiled into the part's own assembly, where it wins over Mono's.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : Panel
    {
        string title;

        public virtual string Title
        {
            get { return title ?? ""; }
            set { title = value; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.InitComplete += delegate
            {
                WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
                if (manager != null)
                {
                    manager.LoadPersonalization(this);
                }
            };
        }

        protected void SetPersonalizationDirty()
        {
            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
            if (manager == null)
            {
                throw new InvalidOperationException("The control '" + ID + "' requires a WebPartManager on the page.");
            }
            manager.SavePersonalization(this);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
        }
    }
}
