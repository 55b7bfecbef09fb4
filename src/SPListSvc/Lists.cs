using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace Lorrevo.EmailSync.SPListSvc
{
    /// <summary>
    /// Client proxy for SharePoint's Lists web service (_vti_bin/Lists.asmx).
    /// </summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = Lists.SoapNamespace)]
    public class Lists : SoapHttpClientProtocol
    {
        internal const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// Gets the URLs of the item's attachments, an Attachment element each.
        /// </summary>
        [SoapDocumentMethod(SoapNamespace + "GetAttachmentCollection", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetAttachmentCollection(string listName, string listItemID)
        {
            object[] results = Invoke("GetAttachmentCollection", new object[] { listName, listItemID });
            return (XmlNode)results[0];
        }

        /// <summary>
        /// Attaches a file to the item and returns its URL.
        /// </summary>
        [SoapDocumentMethod(SoapNamespace + "AddAttachment", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string AddAttachment(string listName, string listItemID, string fileName, [XmlElement(DataType = "base64Binary")] byte[] attachment)
        {
            object[] results = Invoke("AddAttachment", new object[] { listName, listItemID, fileName, attachment });
            return (string)results[0];
        }

        /// <summary>
        /// Removes the attachment at the URL from the item.
        /// </summary>
        [SoapDocumentMethod(SoapNamespace + "DeleteAttachment", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteAttachment(string listName, string listItemID, string url)
        {
            Invoke("DeleteAttachment", new object[] { listName, listItemID, url });
        }

        /// <summary>
        /// Runs a Batch of item changes.
        /// </summary>
        [SoapDocumentMethod(SoapNamespace + "UpdateListItems", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode UpdateListItems(string listName, XmlNode updates)
        {
            object[] results = Invoke("UpdateListItems", new object[] { listName, updates });
            return (XmlNode)results[0];
        }
    }
}
