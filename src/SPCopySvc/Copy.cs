/*
 * Calls the Copy web service's CopyIntoItems through the SOAP client base class. The file bytes go
 * as base64 and each FieldInformation goes as attributes. The answer comes back as a return code
 * plus one CopyResult for each destination.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Lorrevo.EmailSync.SPCopySvc
{
    /// <summary>
    /// Client proxy for SharePoint's Copy web service (_vti_bin/Copy.asmx).
    /// </summary>
    [WebServiceBinding(Name = "CopySoap", Namespace = Copy.SoapNamespace)]
    public class Copy : SoapHttpClientProtocol
    {
        internal const string SoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// Stores the file at each destination URL with the field values; returns 0 when the call
        /// itself succeeded, with a result for each destination.
        /// </summary>
        [SoapDocumentMethod(SoapNamespace + "CopyIntoItems", RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public uint CopyIntoItems(string SourceUrl, string[] DestinationUrls, FieldInformation[] Fields, [XmlElement(DataType = "base64Binary")] byte[] Stream, out CopyResult[] Results)
        {
            // Invoke returns the return value first and the out parameter after it, so index 0
            // holds the code and index 1 holds the results.
            object[] results = Invoke("CopyIntoItems", new object[] { SourceUrl, DestinationUrls, Fields, Stream });
            Results = (CopyResult[])results[1];
            return (uint)results[0];
        }
    }

    public class FieldInformation
    {
        [XmlAttribute]
        public FieldType Type { get; set; }

        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public string InternalName { get; set; }

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    /// <summary>
    /// Enum members are written and read by their names, so these names have to match the service's
    /// own field type names.
    /// </summary>
    public enum FieldType
    {
        Invalid,
        Text,
        DateTime
    }

    public class CopyResult
    {
        [XmlAttribute]
        public CopyErrorCode ErrorCode { get; set; }

        [XmlAttribute]
        public string ErrorMessage { get; set; }

        [XmlAttribute]
        public string DestinationUrl { get; set; }
    }

    /// <summary>
    /// Read by name, so an error code that the service sends beyond these two cannot be read into
    /// this enum.
    /// </summary>
    public enum CopyErrorCode
    {
        Success,
        DestinationInvalid
    }
}
