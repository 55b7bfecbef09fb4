// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), which no registry here
// serves. Reads and writes are queued as in the real library and sent at ExecuteQuery, over HTTP,
// to the stand-in server in stubs/SharePointServer, in a small XML protocol of its own: each queued
// action names its object by the path of calls that reached it, and the server answers each action
// with the object's state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum AddFieldOptions
    {
        AddToAllContentTypes = 4,
        AddFieldCheckDisplayName = 32
    }

    public enum FileSystemObjectType
    {
        Folder = 1
    }

    public class ServerException : Exception
    {
        public ServerException(string message)
            : base(message)
        {
        }
    }

    public class WebRequestExecutor
    {
        public HttpWebRequest WebRequest { get; internal set; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; internal set; }
    }

    public class ClientContext
    {
        private readonly List<KeyValuePair<ClientObject, XElement>> actions = new List<KeyValuePair<ClientObject, XElement>>();
        private int pathCount;

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            RequestTimeout = 180000;
            Site = new Site(this, NewPath("Site", null, null));
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public string Url { get; private set; }
        public int RequestTimeout { get; set; }
        public Site Site { get; private set; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            // The retrieval expressions are ignored, so the server always answers with every
            // property this stub knows; the real library uses them to choose which properties are
            // fetched.
            Queue(clientObject, new XElement("Load", clientObject.Path));
        }

        /// <summary>
        /// Loads the collections that the query ranges over; the query itself runs on the loaded
        /// objects when it is enumerated after ExecuteQuery.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            // The real library sends the query to the server and gets back only the matching
            // objects. This stub instead fetches every object of each collection that the query
            // ranges over. The filtering is then left to LINQ to Objects over the loaded list.
            CollectionFinder finder = new CollectionFinder();
            finder.Visit(clientObjects.Expression);
            foreach (ClientObject collection in finder.Found)
            {
                Queue(collection, new XElement("Load", collection.Path));
            }
            return clientObjects;
        }

        public void ExecuteQuery()
        {
            List<KeyValuePair<ClientObject, XElement>> sent = new List<KeyValuePair<ClientObject, XElement>>(actions);
            actions.Clear();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Timeout = RequestTimeout;
            EventHandler<WebRequestEventArgs> executing = ExecutingWebRequest;
            if (executing != null)
            {
                executing(this, new WebRequestEventArgs { WebRequestExecutor = new WebRequestExecutor { WebRequest = request } });
            }

            byte[] body = Encoding.UTF8.GetBytes(new XElement("Request", sent.Select(a => a.Value)).ToString(SaveOptions.DisableFormatting));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            XElement response;
            try
            {
                using (WebResponse answer = request.GetResponse())
                {
                    response = XElement.Load(answer.GetResponseStream());
                }
            }
            catch (WebException exp)
            {
                HttpWebResponse failed = exp.Response as HttpWebResponse;
                if (failed == null || failed.StatusCode != HttpStatusCode.InternalServerError)
                {
                    throw;
                }
                using (StreamReader reader = new StreamReader(failed.GetResponseStream()))
                {
                    throw new ServerException(reader.ReadToEnd());
                }
            }

            int index = 0;
            foreach (XElement result in response.Elements())
            {
                sent[index++].Key.FromXml(result);
            }
        }

        internal void Queue(ClientObject target, XElement action)
        {
            actions.Add(new KeyValuePair<ClientObject, XElement>(target, action));
        }

        internal XElement NewPath(string method, object argument, XElement parent)
        {
            return new XElement(method, new XAttribute("Id", ++pathCount), new XAttribute("A", argument ?? string.Empty), parent);
        }

        private class CollectionFinder : ExpressionVisitor
        {
            public readonly List<ClientObject> Found = new List<ClientObject>();

            protected override Expression VisitConstant(ConstantExpression node)
            {
                if (node.Value is IClientSource)
                {
                    Found.Add(((IClientSource)node.Value).Owner);
                }
                return node;
            }
        }
    }

    public class ClientObject
    {
        internal ClientObject(ClientContext context, XElement path)
        {
            Context = context;
            Path = path;
        }

        internal ClientContext Context { get; private set; }
        internal XElement Path { get; set; }

        internal XElement Child(string method, object argument)
        {
            return Context.NewPath(method, argument, Path);
        }

        internal virtual void FromXml(XElement state)
        {
        }

        internal static XElement Value(string name, object value)
        {
            string text = value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
            return new XElement("V", new XAttribute("N", name), text);
        }
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IQueryable<T> where T : ClientObject
    {
        protected readonly List<T> items = new List<T>();

        internal ClientObjectCollection(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public int Count { get { return items.Count; } }

        public T this[int index] { get { return items[index]; } }

        Type IQueryable.ElementType { get { return typeof(T); } }

        Expression IQueryable.Expression { get { return Expression.Constant(new Source(this)); } }

        IQueryProvider IQueryable.Provider { get { return new Source(this); } }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void FromXml(XElement state)
        {
            items.Clear();
            foreach (XElement childState in state.Elements())
            {
                T child = NewChild();
                child.FromXml(childState);
                items.Add(child);
            }
        }

        internal abstract T NewChild();

        /// <summary>
        /// The loaded objects as a LINQ source that remembers its collection for LoadQuery.
        /// </summary>
        private class Source : EnumerableQuery<T>, IClientSource
        {
            public Source(ClientObjectCollection<T> owner)
                : base(owner.items)
            {
                Owner = owner;
            }

            public ClientObject Owner { get; private set; }
        }
    }

    internal interface IClientSource
    {
        ClientObject Owner { get; }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public Web OpenWebById(Guid webId)
        {
            return new Web(Context, Child("OpenWebById", webId));
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public ListCollection Lists { get { return new ListCollection(Context, Path); } }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, Child("GetFileByServerRelativeUrl", serverRelativeUrl));
        }
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public List GetById(Guid id)
        {
            return new List(Context, Child("GetListById", id));
        }
    }

    /// <summary>
    /// Folder here is a plain object filled from the list's state, not a ClientObject as in the
    /// real library. It cannot be loaded on its own, and only ServerRelativeUrl is ever set.
    /// </summary>
    public class Folder
    {
        public string ServerRelativeUrl { get; internal set; }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public bool Exists { get; private set; }

        internal override void FromXml(XElement state)
        {
            Exists = (bool)state.Attribute("Exists");
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    public class ListItemCreationInformation
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string LeafName { get; set; }
    }

    public class List : ClientObject
    {
        private FieldCollection fields;

        internal List(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public FieldCollection Fields
        {
            get { return fields ?? (fields = new FieldCollection(Context, Child("Fields", null))); }
        }

        public Folder RootFolder { get; private set; }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Context, Child("GetItems", query.ViewXml), Path);
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            XElement path = Child("AddItem", parameters.LeafName);
            path.SetAttributeValue("Folder", parameters.UnderlyingObjectType == FileSystemObjectType.Folder);
            return new ListItem(Context, path, Path);
        }

        internal override void FromXml(XElement state)
        {
            RootFolder = new Folder { ServerRelativeUrl = (string)state.Attribute("RootFolder") };
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientContext context, XElement path)
            : base(context, path)
        {
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            return new Field(Context, Child("GetField", strName), Path);
        }

        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            // addToDefaultView and options are ignored here, while the real library passes them to
            // the server. The real library also queues the add itself as an action. Here the add
            // reaches the server only through this queued Load, which also fills the field's
            // properties after ExecuteQuery without a Load call.
            Field field = new Field(Context, Child("AddFieldAsXml", schemaXml), Path);
            Context.Queue(field, new XElement("Load", field.Path));
            return field;
        }

        internal override Field NewChild()
        {
            return new Field(Context, null, Path);
        }
    }

    public class Field : ClientObject
    {
        private readonly XElement fieldsPath;

        internal Field(ClientContext context, XElement path, XElement fieldsPath)
            : base(context, path)
        {
            this.fieldsPath = fieldsPath;
        }

        public Guid Id { get; private set; }
        public string Title { get; set; }
        public string InternalName { get; private set; }

        public void Update()
        {
            Context.Queue(this, new XElement("Update", Path, Value("Title", Title)));
        }

        internal override void FromXml(XElement state)
        {
            Id = (Guid)state.Attribute("Id");
            Title = (string)state.Attribute("Title");
            InternalName = (string)state.Attribute("InternalName");
            Path = Context.NewPath("GetField", InternalName, fieldsPath);
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly XElement listPath;

        internal ListItemCollection(ClientContext context, XElement path, XElement listPath)
            : base(context, path)
        {
            this.listPath = listPath;
        }

        internal override ListItem NewChild()
        {
            return new ListItem(Context, null, listPath);
        }
    }

    public class ListItem : ClientObject
    {
        private readonly XElement listPath;
        private readonly Dictionary<string, XElement> changes = new Dictionary<string, XElement>();

        internal ListItem(ClientContext context, XElement path, XElement listPath)
            : base(context, path)
        {
            this.listPath = listPath;
            FieldValues = new Dictionary<string, object>();
        }

        public int Id { get; private set; }
        public string DisplayName { get; private set; }
        public Dictionary<string, object> FieldValues { get; private set; }

        public object this[string fieldName]
        {
            get
            {
                return FieldValues[fieldName];
            }
            set
            {
                FieldValues[fieldName] = value;
                changes[fieldName] = Value(fieldName, value);
            }
        }

        /// <summary>
        /// Sets the field from text, which the server converts to the field's type.
        /// </summary>
        public void ParseAndSetFieldValue(string fieldName, string value)
        {
            changes[fieldName] = Value(fieldName, value);
        }

        public void Update()
        {
            Context.Queue(this, new XElement("Update", Path, changes.Values));
            changes.Clear();
        }

        internal override void FromXml(XElement state)
        {
            Id = (int)state.Attribute("Id");
            DisplayName = (string)state.Attribute("DisplayName");
            FieldValues.Clear();
            foreach (XElement value in state.Elements("V"))
            {
                string type = (string)value.Attribute("T");
                FieldValues[(string)value.Attribute("N")] = type == "Null" ? null : Convert.ChangeType(value.Value, Type.GetType("System." + type), CultureInfo.InvariantCulture);
            }
            Path = Context.NewPath("GetItemById", Id, listPath);
        }
    }
}
