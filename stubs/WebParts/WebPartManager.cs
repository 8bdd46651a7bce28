// Stand-in for ASP.NET's WebPartManager, which Mono's System.Web lacks. Placed first on the page.
// Personalization, plainly: the [Personalizable] properties of a part that changed during a request
// are saved in the site's App_Data/Personalization.xml, keyed by page and part ID, and applied to
// the part before its Load on later requests.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager : Control
    {
        readonly Dictionary<WebPart, Dictionary<string, string>> loaded = new Dictionary<WebPart, Dictionary<string, string>>();

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // A second manager here just replaces the first, whereas ASP.NET's WebPartManager
            // throws when a page has more than one.
            Page.Items[typeof(WebPartManager)] = this;
        }

        static string StoreFile
        {
            get { return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Personalization.xml"); }
        }

        static IEnumerable<PropertyInfo> PersonalizableProperties(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => Attribute.IsDefined(p, typeof(PersonalizableAttribute)));
        }

        static Dictionary<string, string> Values(WebPart part)
        {
            return PersonalizableProperties(part).ToDictionary(p => p.Name,
                p => TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(part, null)));
        }

        XElement Entry(XElement store, WebPart part)
        {
            string page = Page.AppRelativeVirtualPath;
            XElement entry = store.Elements("Part").FirstOrDefault(p => (string)p.Attribute("Page") == page && (string)p.Attribute("ID") == part.ID);
            if (entry == null)
            {
                entry = new XElement("Part", new XAttribute("Page", page), new XAttribute("ID", part.ID));
                store.Add(entry);
            }
            return entry;
        }

        internal void LoadPersonalization(WebPart part)
        {
            // One shared entry per page and part serves every user here, whereas ASP.NET
            // personalization goes through a provider with user and shared scopes.
            lock (typeof(WebPartManager))
            {
                if (File.Exists(StoreFile))
                {
                    XElement entry = Entry(XElement.Load(StoreFile), part);
                    foreach (PropertyInfo property in PersonalizableProperties(part))
                    {
                        XElement saved = entry.Element(property.Name);
                        if (saved != null)
                        {
                            property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(saved.Value), null);
                        }
                    }
                }
            }
            loaded[part] = Values(part);
        }

        internal void SavePersonalization(WebPart part)
        {
            lock (typeof(WebPartManager))
            {
                XElement store = File.Exists(StoreFile) ? XElement.Load(StoreFile) : new XElement("Personalization");
                XElement entry = Entry(store, part);
                foreach (KeyValuePair<string, string> value in Values(part))
                {
                    if (value.Value != loaded[part][value.Key])
                    {
                        entry.SetElementValue(value.Key, value.Value);
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                store.Save(StoreFile);
            }
        }
    }
}
