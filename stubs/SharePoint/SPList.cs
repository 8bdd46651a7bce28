// Stand-in for SharePoint lists (Microsoft.SharePoint): a list is the file Lists/<Title>/list.xml of
// its site's folder, read on each call; its items' attributes are the columns, an item's attachments
// are the files in Lists/<Title>/Attachments/<ID>/, and a view's query is CAML (<Where> with Eq/Neq,
// And/Or).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        PictureLibrary = 109,
        ExternalList = 600
    }

    public class SPListCollection
    {
        readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList this[string strListName]
        {
            get { return new SPList(web, strListName); }
        }
    }

    public class SPList
    {
        readonly XElement xml;
        readonly string folder;

        internal SPList(SPWeb web, string title)
        {
            folder = Path.Combine(web.Folder, "Lists", title);
            string file = Path.Combine(folder, "list.xml");
            if (!File.Exists(file))
            {
                throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
            }
            xml = XElement.Load(file);
            Title = title;
            RootFolder = new SPFolder(web.ServerRelativeUrl + "/Lists/" + title);
        }

        public string Title { get; private set; }

        public SPFolder RootFolder { get; private set; }

        public string DefaultViewUrl
        {
            get { return RootFolder.ServerRelativeUrl + "/AllItems.aspx"; }
        }

        public SPListTemplateType BaseTemplate
        {
            get { return (SPListTemplateType)((int?)xml.Attribute("BaseTemplate") ?? 100); }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(Columns()); }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(xml); }
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, xml.Elements("Item")); }
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<XElement> items = xml.Elements("Item");
            // Only a Where holding one Eq, Neq, And or Or condition is understood here; other
            // CAML, such as the OrderBy that SharePoint's SPQuery accepts, throws
            // NotSupportedException.
            foreach (XElement part in XElement.Parse("<Query>" + query.Query + "</Query>").Elements())
            {
                if (part.Name != "Where" || part.Elements().Count() != 1)
                {
                    throw new NotSupportedException("CAML element " + part.Name + " is not supported.");
                }
                XElement condition = part.Elements().Single();
                items = items.Where(item => Matches(condition, item)).ToList();
            }
            return new SPListItemCollection(this, items);
        }

        static bool Matches(XElement condition, XElement item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    // And and Or take any number of children here, whereas SharePoint's CAML
                    // requires exactly two.
                    return condition.Elements().All(c => Matches(c, item));
                case "Or":
                    return condition.Elements().Any(c => Matches(c, item));
                case "Eq":
                case "Neq":
                    string value = (string)item.Attribute((string)condition.Element("FieldRef").Attribute("Name")) ?? "";
                    bool equal = string.Equals(value, condition.Element("Value").Value, StringComparison.OrdinalIgnoreCase);
                    return equal == (condition.Name.LocalName == "Eq");
                default:
                    throw new NotSupportedException("CAML element " + condition.Name + " is not supported.");
            }
        }

        internal List<string> Columns()
        {
            return xml.Elements("Item").Attributes().Select(a => a.Name.LocalName).Distinct().ToList();
        }

        internal string AttachmentFolder(int id)
        {
            return Path.Combine(folder, "Attachments", id.ToString());
        }
    }

    public class SPFolder
    {
        internal SPFolder(string serverRelativeUrl)
        {
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }
    }

    public class SPFieldCollection
    {
        readonly List<string> columns;

        internal SPFieldCollection(List<string> columns)
        {
            this.columns = columns;
        }

        /// <summary>
        /// Compares column names only, whereas SharePoint's ContainsField also matches a field's
        /// display name.
        /// </summary>
        public bool ContainsField(string fieldName)
        {
            return columns.Contains(fieldName);
        }
    }

    public class SPViewCollection
    {
        readonly XElement list;

        internal SPViewCollection(XElement list)
        {
            this.list = list;
        }

        public SPView this[string strDisplayName]
        {
            get
            {
                XElement view = list.Elements("View").FirstOrDefault(v => (string)v.Attribute("Name") == strDisplayName);
                if (view == null)
                {
                    throw new ArgumentException("View '" + strDisplayName + "' does not exist.");
                }
                return new SPView(view.Value);
            }
        }
    }

    public class SPView
    {
        internal SPView(string query)
        {
            Query = query;
        }

        public string Query { get; private set; }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection
    {
        readonly SPList list;
        readonly List<XElement> items;

        internal SPListItemCollection(SPList list, IEnumerable<XElement> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// An empty collection still gives a table with the list's columns, whereas SharePoint's
        /// GetDataTable returns null when there are no items.
        /// </summary>
        public DataTable GetDataTable()
        {
            var table = new DataTable();
            foreach (string column in list.Columns())
            {
                table.Columns.Add(column);
            }
            foreach (XElement item in items)
            {
                DataRow row = table.NewRow();
                foreach (XAttribute value in item.Attributes())
                {
                    row[value.Name.LocalName] = value.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        public SPListItem GetItemById(int id)
        {
            if (!items.Any(item => (int?)item.Attribute("ID") == id))
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(new SPAttachmentCollection(list.AttachmentFolder(id), list.RootFolder.ServerRelativeUrl + "/Attachments/" + id + "/"));
        }
    }

    public class SPListItem
    {
        internal SPListItem(SPAttachmentCollection attachments)
        {
            Attachments = attachments;
        }

        public SPAttachmentCollection Attachments { get; private set; }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        readonly string folder;

        internal SPAttachmentCollection(string folder, string urlPrefix)
        {
            this.folder = folder;
            UrlPrefix = urlPrefix;
        }

        public string UrlPrefix { get; private set; }

        public IEnumerator GetEnumerator()
        {
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>().GetEnumerator();
            }
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).GetEnumerator();
        }
    }
}
