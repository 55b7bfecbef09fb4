// Stand-in SharePoint server (SharePoint can't be had here). It keeps sites, webs, lists, fields,
// items, attachments and files in memory, loaded from its site file, and answers over HTTP:
// the stand-in client library (stubs/SharePoint) at _vti_bin/client.svc/ProcessQuery, the Lists
// and Copy web services in SharePoint's SOAP shape, and a plain stand-in of the Microsoft Online
// sign-in (a token endpoint and the sites' sign-in page). Every answer is computed from what is
// stored. Run it as a program (site file as the argument), or start it in a process with Start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SharePointServer
{
    public class SPSite
    {
        public string Url;
        public bool Office365;
        public string UserName;
        public string Password;
        public List<SPWeb> Webs = new List<SPWeb>();
    }

    public class SPWeb
    {
        public Guid Id;
        public string Url;
        public SPSite Site;
        public List<SPList> Lists = new List<SPList>();
    }

    public class SPList
    {
        public Guid Id;
        public string Title;
        public string Url;
        public int LastId;
        public List<string> ContentTypes = new List<string>();
        public List<SPField> Fields = new List<SPField>();
        public List<SPItem> Items = new List<SPItem>();
    }

    public class SPField
    {
        public Guid Id;
        public string InternalName;
        public string Title;
        public string Type;
    }

    public class SPItem
    {
        public SPList List;
        public int Id;
        public string Folder;
        public string Name;
        public bool IsFolder;
        public bool IsFile;
        public byte[] Content;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public Dictionary<string, byte[]> Attachments = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    public class Server : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/soap/";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace Wsp = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        private static readonly XNamespace Wst = "http://schemas.xmlsoap.org/ws/2005/02/trust";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, SPSite> tokens = new Dictionary<string, SPSite>();
        private readonly Dictionary<string, SPSite> signIns = new Dictionary<string, SPSite>();

        public List<SPSite> Sites { get; private set; }
        public string Prefix { get; private set; }

        public static void Main(string[] args)
        {
            using (Server server = Start(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml")))
            {
                Console.WriteLine("SharePoint stand-in listening on " + server.Prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Loads the site file and starts answering on its address.
        /// </summary>
        public static Server Start(string siteFile)
        {
            XElement root = XElement.Load(siteFile);
            Server server = new Server { Prefix = (string)root.Attribute("Prefix") };
            server.Sites = root.Elements("Site").Select(s => LoadSite(s)).ToList();
            server.listener.Prefixes.Add(server.Prefix);
            server.listener.Start();
            new Thread(server.Listen) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static SPSite LoadSite(XElement s)
        {
            SPSite site = new SPSite { Url = (string)s.Attribute("Url"), Office365 = (bool?)s.Attribute("Office365") ?? false, UserName = (string)s.Attribute("UserName"), Password = (string)s.Attribute("Password") };
            foreach (XElement w in s.Elements("Web"))
            {
                SPWeb web = new SPWeb { Id = (Guid)w.Attribute("Id"), Url = (string)w.Attribute("Url"), Site = site };
                foreach (XElement l in w.Elements("List"))
                {
                    SPList list = new SPList { Id = (Guid)l.Attribute("Id"), Title = (string)l.Attribute("Title"), Url = (string)l.Attribute("Url") };
                    list.ContentTypes.AddRange(l.Elements("ContentType").Select(c => (string)c.Attribute("Id")));
                    foreach (XElement f in l.Elements("Field"))
                    {
                        AddField(list, f);
                    }
                    web.Lists.Add(list);
                }
                site.Webs.Add(web);
            }
            return site;
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered whole under this lock before the next is taken.
                // Requests therefore never run concurrently, as they can against SharePoint.
                lock (this)
                {
                    Answer(context);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply;
            context.Response.ContentType = "text/xml; charset=utf-8";
            try
            {
                SPWeb web = Sites.SelectMany(s => s.Webs).Where(w => path.StartsWith(w.Url + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(w => w.Url.Length).FirstOrDefault();
                Cookie fedAuth = context.Request.Cookies["FedAuth"];
                SPSite signedIn;
                if (path.EndsWith("/extSTS.srf"))
                {
                    reply = IssueToken(XElement.Parse(body));
                }
                else if (path.EndsWith("/_forms/default.aspx"))
                {
                    reply = SignIn(body.Trim(), context.Response);
                }
                else if (web == null)
                {
                    context.Response.StatusCode = 404;
                    reply = "Not found: " + path;
                }
                else if (web.Site.Office365 && (fedAuth == null || !signIns.TryGetValue(fedAuth.Value, out signedIn) || signedIn != web.Site))
                {
                    context.Response.StatusCode = 403;
                    reply = "Forbidden: sign in to " + web.Site.Url + " first";
                }
                else if (path.EndsWith("/_vti_bin/client.svc/ProcessQuery"))
                {
                    Dictionary<string, object> resolved = new Dictionary<string, object>();
                    reply = new XElement("Response", XElement.Parse(body).Elements().Select(a => Act(web, a, resolved)).ToList()).ToString(SaveOptions.DisableFormatting);
                }
                else
                {
                    XElement call = XElement.Parse(body).Element(Soap + "Body").Elements().First();
                    string host = context.Request.Url.GetLeftPart(UriPartial.Authority);
                    reply = Envelope(Soap, new XElement(Sp + (call.Name.LocalName + "Response"), path.EndsWith("/Copy.asmx") ? CopyIntoItems(web, call) : ListsService(web, call, host)));
                }
            }
            catch (Exception exp)
            {
                context.Response.StatusCode = 500;
                reply = path.Contains(".asmx") ? Envelope(Soap, new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", exp.Message)))
                    : path.EndsWith(".srf") ? Envelope(Soap12, new XElement(Soap12 + "Fault", new XElement(Soap12 + "Reason", new XElement(Soap12 + "Text", exp.Message))))
                    : exp.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Envelope(XNamespace soap, XElement content)
        {
            return new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        private static T Find<T>(IEnumerable<T> items, Func<T, bool> match, string missing)
        {
            foreach (T item in items.Where(match))
            {
                return item;
            }
            throw new InvalidOperationException(missing);
        }

        private static string Arg(XElement call, string name)
        {
            return call.Elements().First(e => e.Name.LocalName == name).Value;
        }

        // Microsoft Online sign-in stand-in

        private string IssueToken(XElement request)
        {
            string address = request.Descendants(Wsp + "AppliesTo").First().Value.Trim();
            SPSite site = Sites.FirstOrDefault(s => s.Office365 && (new Uri(address).AbsolutePath.TrimEnd('/') + "/").StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase));
            if (site == null || request.Descendants(Wsse + "Username").First().Value != site.UserName || request.Descendants(Wsse + "Password").First().Value != site.Password)
            {
                throw new UnauthorizedAccessException("Authentication Failure: the user name or password is not valid for " + address);
            }
            // The token is a random value valid only on this server, not the encrypted token that
            // Microsoft Online issues. It is kept for the life of the process and never expires,
            // as do the FedAuth values given out by SignIn.
            string token = "t=" + Guid.NewGuid().ToString("N");
            tokens[token] = site;
            return Envelope(Soap12, new XElement(Wst + "RequestSecurityTokenResponse", new XElement(Wst + "RequestedSecurityToken", new XElement(Wsse + "BinarySecurityToken", new XAttribute("Id", "Compact0"), token))));
        }

        private string SignIn(string token, HttpListenerResponse response)
        {
            SPSite site;
            if (!tokens.TryGetValue(token, out site))
            {
                response.StatusCode = 403;
                return "The security token is not valid";
            }
            string fedAuth = Guid.NewGuid().ToString("N");
            signIns[fedAuth] = site;
            response.Headers.Add("Set-Cookie", "FedAuth=" + fedAuth + "; path=/");
            response.Headers.Add("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
            return string.Empty;
        }

        // Client library protocol: each action names its object by a path of calls.

        private XElement Act(SPWeb web, XElement action, Dictionary<string, object> resolved)
        {
            XElement path = action.Elements().First();
            object target = Resolve(web, path, resolved);
            if (action.Name == "Update" && target is SPField)
            {
                ((SPField)target).Title = action.Element("V").Value;
            }
            else if (action.Name == "Update")
            {
                // Every value is converted and checked before any is stored.
                SPItem item = (SPItem)target;
                SPItem changed = new SPItem { List = item.List };
                foreach (XElement value in action.Elements("V"))
                {
                    SetValue(changed, (string)value.Attribute("N"), value.Value);
                }
                foreach (KeyValuePair<string, object> value in changed.Values)
                {
                    item.Values[value.Key] = value.Value;
                }
                if (item.Id == 0)
                {
                    AddItem(item);
                }
            }
            return Describe(path.Name.LocalName, target);
        }

        private object Resolve(SPWeb web, XElement path, Dictionary<string, object> resolved)
        {
            object result;
            string id = (string)path.Attribute("Id");
            if (resolved.TryGetValue(id, out result))
            {
                return result;
            }
            XElement parentPath = path.Elements().FirstOrDefault();
            object parent = parentPath == null ? null : Resolve(web, parentPath, resolved);
            string argument = (string)path.Attribute("A");
            switch (path.Name.LocalName)
            {
                case "Site":
                    result = web.Site;
                    break;
                case "OpenWebById":
                    result = Find(((SPSite)parent).Webs, w => w.Id == new Guid(argument), "Web " + argument + " not found");
                    break;
                case "GetListById":
                    result = Find(((SPWeb)parent).Lists, l => l.Id == new Guid(argument), "List " + argument + " does not exist");
                    break;
                case "Fields":
                    result = parent;
                    break;
                case "GetField":
                    result = Find(((SPList)parent).Fields, f => f.InternalName == argument || f.Title == argument, "Field " + argument + " does not exist");
                    break;
                case "AddFieldAsXml":
                    result = AddField((SPList)parent, XElement.Parse(argument));
                    break;
                case "GetItems":
                    result = Query((SPList)parent, XElement.Parse(argument));
                    break;
                case "GetItemById":
                    result = Find(((SPList)parent).Items, i => i.Id == int.Parse(argument), "Item " + argument + " does not exist");
                    break;
                case "AddItem":
                    SPList list = (SPList)parent;
                    result = new SPItem { List = list, Folder = list.Url, Name = argument, IsFolder = (bool)path.Attribute("Folder") };
                    break;
                case "GetFileByServerRelativeUrl":
                    result = ((SPWeb)parent).Lists.SelectMany(l => l.Items).FirstOrDefault(i => i.IsFile && string.Equals(i.Folder + "/" + i.Name, argument, StringComparison.OrdinalIgnoreCase));
                    break;
                default:
                    throw new NotSupportedException(path.Name.LocalName);
            }
            resolved[id] = result;
            return result;
        }

        private static XElement Describe(string method, object target)
        {
            if (method == "GetFileByServerRelativeUrl")
            {
                return new XElement("File", new XAttribute("Exists", target != null));
            }
            if (method == "Fields")
            {
                return new XElement("Fields", ((SPList)target).Fields.Select(f => Describe(null, f)));
            }
            if (target is List<SPItem>)
            {
                return new XElement("Items", ((List<SPItem>)target).Select(i => Describe(null, i)));
            }
            if (target is SPList)
            {
                SPList list = (SPList)target;
                return new XElement("List", new XAttribute("Id", list.Id), new XAttribute("Title", list.Title), new XAttribute("RootFolder", list.Url));
            }
            if (target is SPField)
            {
                SPField field = (SPField)target;
                return new XElement("Field", new XAttribute("Id", field.Id), new XAttribute("Title", field.Title), new XAttribute("InternalName", field.InternalName));
            }
            SPItem item = (SPItem)target;
            object title;
            item.Values.TryGetValue("Title", out title);
            return new XElement("Item", new XAttribute("Id", item.Id), new XAttribute("DisplayName", (item.IsFile || item.IsFolder ? item.Name : title as string) ?? string.Empty),
                item.List.Fields.Select(f => Value(f.InternalName, item.Values.ContainsKey(f.InternalName) ? item.Values[f.InternalName] : null)));
        }

        private static XElement Value(string name, object value)
        {
            string text = value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
            return new XElement("V", new XAttribute("N", name), new XAttribute("T", value == null ? "Null" : value.GetType().Name), text);
        }

        private static SPField AddField(SPList list, XElement schema)
        {
            string name = (string)schema.Attribute("Name");
            if (list.Fields.Any(f => f.InternalName == name))
            {
                throw new InvalidOperationException("A duplicate field name \"" + name + "\" was found.");
            }
            SPField field = new SPField { Id = Guid.NewGuid(), InternalName = name, Title = (string)schema.Attribute("Title") ?? name, Type = (string)schema.Attribute("Type") };
            list.Fields.Add(field);
            return field;
        }

        private static void AddItem(SPItem item)
        {
            SPList list = item.List;
            if ((item.IsFolder || item.IsFile) && list.Items.Any(i => string.Equals(i.Folder, item.Folder, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("A file or folder with the name " + item.Folder + "/" + item.Name + " already exists.");
            }
            item.Id = ++list.LastId;
            item.Values["ID"] = item.Id;
            if (!item.Values.ContainsKey("ContentTypeId"))
            {
                item.Values["ContentTypeId"] = list.ContentTypes.First();
            }
            list.Items.Add(item);
        }

        /// <summary>
        /// Sets a field from text, converted to the field's type.
        /// </summary>
        private static void SetValue(SPItem item, string fieldName, string text)
        {
            SPField field = Find(item.List.Fields, f => f.InternalName == fieldName, "Column '" + fieldName + "' does not exist.");
            object value = text;
            if (string.IsNullOrEmpty(text))
            {
                value = null;
            }
            else if (field.Type == "Counter" || field.Type == "Integer")
            {
                value = int.Parse(text, CultureInfo.InvariantCulture);
            }
            else if (field.Type == "Number")
            {
                value = double.Parse(text, CultureInfo.CurrentCulture);
            }
            else if (field.Type == "DateTime")
            {
                value = DateTime.Parse(text, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);
            }
            else if (field.Type == "ContentTypeId" && !item.List.ContentTypes.Contains(text))
            {
                throw new InvalidOperationException("The content type " + text + " is not in the list " + item.List.Title);
            }
            item.Values[fieldName] = value;
        }

        private static List<SPItem> Query(SPList list, XElement view)
        {
            XElement where = view.Descendants("Where").FirstOrDefault();
            // Only the Where clause of the view is read. OrderBy, RowLimit, ViewFields and Scope
            // are ignored, so items come back in the order they were added and items inside
            // subfolders are never returned. SharePoint honours these elements; for example,
            // Scope="Recursive" includes subfolder items.
            return list.Items.Where(i => i.Folder == list.Url && (where == null || Match(where.Elements().First(), i))).ToList();
        }

        private static bool Match(XElement condition, SPItem item)
        {
            if (condition.Name == "And")
            {
                return condition.Elements().All(c => Match(c, item));
            }
            string fieldName = (string)condition.Element("FieldRef").Attribute("Name");
            XElement wanted = condition.Element("Value");
            Find(item.List.Fields, f => f.InternalName == fieldName, "Field " + fieldName + " is not in the list " + item.List.Title);
            object actual;
            if (!item.Values.TryGetValue(fieldName, out actual) || actual == null)
            {
                return false;
            }
            if (condition.Name == "Contains")
            {
                return actual.ToString().IndexOf(wanted.Value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            string type = (string)wanted.Attribute("Type");
            // Values are compared as numbers or dates only when the CAML Type is Counter or
            // DateTime. Every other type, Integer and Number included, is compared as
            // case-insensitive text, unlike SharePoint, which compares by field type. For example,
            // with Geq and a value of 9, an item holding 10 gives "10" against "9", which orders
            // below, so it does not match.
            int order = type == "Counter" ? ((int)actual).CompareTo(int.Parse(wanted.Value))
                : type == "DateTime" ? ((DateTime)actual).CompareTo(DateTime.Parse(wanted.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
                : string.Compare(actual.ToString(), wanted.Value, StringComparison.OrdinalIgnoreCase);
            switch (condition.Name.LocalName)
            {
                case "Eq":
                    return order == 0;
                case "Geq":
                    return order >= 0;
                case "Leq":
                    return order <= 0;
                // Only Eq, Geq, Leq, Contains and And are evaluated. Other operators that
                // SharePoint supports, such as Neq, Lt, Gt or Or, end the request with an error
                // here, or simply fail to match an item that has no value in the field.
                default:
                    throw new NotSupportedException("CAML " + condition.Name);
            }
        }

        // Lists and Copy web services

        private static object ListsService(SPWeb web, XElement call, string host)
        {
            SPList list = Find(web.Lists, l => l.Title == Arg(call, "listName"), "List " + Arg(call, "listName") + " does not exist");
            XName result = Sp + (call.Name.LocalName + "Result");
            if (call.Name.LocalName == "UpdateListItems")
            {
                XElement results = new XElement(Sp + "Results");
                // The Cmd attribute is only echoed back in the result. Each Method is applied as
                // an update of the item named by its ID field. So a Delete removes nothing, and a
                // New without an existing ID fails, whereas SharePoint adds and deletes items for
                // these commands.
                foreach (XElement method in call.Descendants().Where(e => e.Name.LocalName == "Method"))
                {
                    List<XElement> fields = method.Elements().ToList();
                    // A failing method ends the whole call with a SOAP fault, and the methods
                    // before it stay applied. SharePoint instead reports each method's failure in
                    // that method's own ErrorCode.
                    SPItem changed = Find(list.Items, i => i.Id.ToString() == fields.First(f => (string)f.Attribute("Name") == "ID").Value, "Item does not exist");
                    foreach (XElement field in fields.Where(f => (string)f.Attribute("Name") != "ID"))
                    {
                        SetValue(changed, (string)field.Attribute("Name"), field.Value);
                    }
                    results.Add(new XElement(Sp + "Result", new XAttribute("ID", (string)method.Attribute("ID") + "," + (string)method.Attribute("Cmd")), new XElement(Sp + "ErrorCode", "0x00000000")));
                }
                return new XElement(result, results);
            }
            SPItem item = Find(list.Items, i => i.Id.ToString() == Arg(call, "listItemID"), "Item " + Arg(call, "listItemID") + " does not exist");
            string attachments = list.Url.Substring(web.Url.Length + 1) + "/Attachments/" + item.Id + "/";
            switch (call.Name.LocalName)
            {
                case "GetAttachmentCollection":
                    return new XElement(result, new XElement(Sp + "Attachments", item.Attachments.Keys.Select(n => new XElement(Sp + "Attachment", host + web.Url + "/" + attachments + n))));
                case "AddAttachment":
                    string fileName = Arg(call, "fileName");
                    if (item.Attachments.ContainsKey(fileName))
                    {
                        throw new InvalidOperationException("The specified name is already in use.");
                    }
                    item.Attachments[fileName] = Convert.FromBase64String(Arg(call, "attachment"));
                    return new XElement(result, attachments + fileName);
                case "DeleteAttachment":
                    string url = Arg(call, "url");
                    if (!item.Attachments.Remove(Uri.UnescapeDataString(url.Substring(url.LastIndexOf('/') + 1))))
                    {
                        throw new InvalidOperationException("The attachment " + url + " does not exist.");
                    }
                    return null;
                default:
                    throw new NotSupportedException(call.Name.LocalName);
            }
        }

        private static object[] CopyIntoItems(SPWeb web, XElement call)
        {
            XElement results = new XElement(Sp + "Results");
            foreach (XElement destination in call.Elements().First(e => e.Name.LocalName == "DestinationUrls").Elements())
            {
                string path = Uri.UnescapeDataString(new Uri(destination.Value).AbsolutePath);
                string folder = path.Substring(0, path.LastIndexOf('/'));
                SPList list = web.Lists.FirstOrDefault(l => (folder + "/").StartsWith(l.Url + "/", StringComparison.OrdinalIgnoreCase));
                if (list == null || (!string.Equals(folder, list.Url, StringComparison.OrdinalIgnoreCase) && !list.Items.Any(i => i.IsFolder && string.Equals(i.Folder + "/" + i.Name, folder, StringComparison.OrdinalIgnoreCase))))
                {
                    results.Add(new XElement(Sp + "CopyResult", new XAttribute("ErrorCode", "DestinationInvalid"), new XAttribute("ErrorMessage", "The folder " + folder + " does not exist."), new XAttribute("DestinationUrl", destination.Value)));
                    continue;
                }
                string name = path.Substring(folder.Length + 1);
                SPItem file = list.Items.FirstOrDefault(i => i.IsFile && string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    file = new SPItem { List = list, Folder = folder, Name = name, IsFile = true };
                    AddItem(file);
                }
                file.Content = Convert.FromBase64String(Arg(call, "Stream"));
                foreach (XElement information in call.Descendants().Where(e => e.Name.LocalName == "FieldInformation"))
                {
                    SPField field = list.Fields.FirstOrDefault(f => f.Title == (string)information.Attribute("DisplayName"));
                    if (field != null)
                    {
                        SetValue(file, field.InternalName, (string)information.Attribute("Value"));
                    }
                }
                results.Add(new XElement(Sp + "CopyResult", new XAttribute("ErrorCode", "Success"), new XAttribute("DestinationUrl", destination.Value)));
            }
            return new object[] { new XElement(Sp + "CopyIntoItemsResult", 0), results };
        }
    }
}
