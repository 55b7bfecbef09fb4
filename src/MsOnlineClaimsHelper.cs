/*
 * Signs in once with a user name and password and hands the resulting cookie container to every
 * request of a client context. GetCookieContainer builds a WS-Trust issue request that names the
 * site as the token's scope, posts it to the token service and takes the binary security token
 * from the answer. It then posts that token to the site's sign-in form and collects the cookies
 * that the site sets. The container is kept in cookieContainer and reused by every later request,
 * so sign-in runs only until one succeeds; Post is the single HTTP helper that both steps use.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;

namespace Lorrevo.EmailSync
{
    /// <summary>
    /// Signs in to an Office 365 site through the Microsoft Online security token service and
    /// gives SharePoint requests the site's FedAuth and rtFa cookies.
    /// </summary>
    public class MsOnlineClaimsHelper
    {
        /// <summary>
        /// The token service's address when appSettings names none under MsOnlineStsUrl.
        /// </summary>
        const string DefaultStsUrl = "https://login.microsoftonline.com/extSTS.srf";

        static readonly XNamespace SoapEnvelopeNamespace = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace AddressingNamespace = "http://www.w3.org/2005/08/addressing";
        static readonly XNamespace SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace TrustNamespace = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        static readonly XNamespace PolicyNamespace = "http://schemas.xmlsoap.org/ws/2004/09/policy";

        readonly Uri siteUrl;
        readonly string userName;
        readonly string password;
        /// <summary>
        /// Null until a sign-in yields a FedAuth cookie; a failed sign-in throws before this is
        /// set, so the next request tries again.
        /// </summary>
        CookieContainer cookieContainer;

        public MsOnlineClaimsHelper(string siteUrl, string userName, string password)
        {
            this.siteUrl = new Uri(siteUrl);
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// Puts the sign-in cookies on a request of the client context.
        /// </summary>
        public void ClientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // Runs for every request of the context, so the first request also waits for the whole
            // sign-in.
            e.WebRequestExecutor.WebRequest.CookieContainer = GetCookieContainer();
        }

        /// <summary>
        /// Signs in the first time it is called and returns the cookies that the site set.
        /// </summary>
        public CookieContainer GetCookieContainer()
        {
            if (cookieContainer == null)
            {
                // Read from the program's configuration file itself: under Mono, a SOAP client
                // replaces ConfigurationManager.AppSettings with the web configuration's.
                ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings["MsOnlineStsUrl"];
                // A missing MsOnlineStsUrl key falls back to DefaultStsUrl; a key that is present
                // is used as it stands.
                string stsUrl = setting == null ? DefaultStsUrl : setting.Value;
                // The To header names the token service and AppliesTo names the site, so the token
                // is issued for this site; the user name and password go as text inside the
                // UsernameToken.
                XElement request = new XElement(SoapEnvelopeNamespace + "Envelope",
                    new XElement(SoapEnvelopeNamespace + "Header",
                        new XElement(AddressingNamespace + "Action", new XAttribute(SoapEnvelopeNamespace + "mustUnderstand", "1"), "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue"),
                        new XElement(AddressingNamespace + "ReplyTo", new XElement(AddressingNamespace + "Address", "http://www.w3.org/2005/08/addressing/anonymous")),
                        new XElement(AddressingNamespace + "To", new XAttribute(SoapEnvelopeNamespace + "mustUnderstand", "1"), stsUrl),
                        new XElement(SecurityNamespace + "Security", new XAttribute(SoapEnvelopeNamespace + "mustUnderstand", "1"),
                            new XElement(SecurityNamespace + "UsernameToken", new XElement(SecurityNamespace + "Username", userName), new XElement(SecurityNamespace + "Password", password)))),
                    new XElement(SoapEnvelopeNamespace + "Body",
                        new XElement(TrustNamespace + "RequestSecurityToken",
                            new XElement(PolicyNamespace + "AppliesTo", new XElement(AddressingNamespace + "EndpointReference", new XElement(AddressingNamespace + "Address", siteUrl.AbsoluteUri))),
                            new XElement(TrustNamespace + "KeyType", "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey"),
                            new XElement(TrustNamespace + "RequestType", "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue"),
                            new XElement(TrustNamespace + "TokenType", "urn:oasis:names:tc:SAML:1.0:assertion"))));

                // Null cookies means nothing from this exchange is kept; an error answer is still
                // parsed, because Post returns its body too.
                XElement answer = XElement.Parse(Post(new Uri(stsUrl), request.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", null));
                XElement token = answer.Descendants(SecurityNamespace + "BinarySecurityToken").FirstOrDefault();
                if (token == null)
                {
                    // No token means the service refused; the first SOAP Text element, the fault
                    // reason, goes into the message, or nothing when there is none.
                    throw new Exception("Sign-in to " + siteUrl + " was refused: " + answer.Descendants(SoapEnvelopeNamespace + "Text").Select(t => t.Value).FirstOrDefault());
                }

                CookieContainer cookies = new CookieContainer();
                Post(new Uri(siteUrl, "/_forms/default.aspx?wa=wsignin1.0"), token.Value, "application/x-www-form-urlencoded", cookies);
                // Only FedAuth is checked, among the cookies that the container would send to the
                // site URL.
                if (cookies.GetCookies(siteUrl)["FedAuth"] == null)
                {
                    throw new Exception("Sign-in to " + siteUrl + " did not give a FedAuth cookie");
                }
                cookieContainer = cookies;
            }

            return cookieContainer;
        }

        /// <summary>
        /// Posts the body and returns the answer, also when its status is an error.
        /// </summary>
        static string Post(Uri url, string body, string contentType, CookieContainer cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.CookieContainer = cookies;
            // Redirects are not followed, so the cookies and body read are those of the answer to
            // this post itself.
            request.AllowAutoRedirect = false;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException exp)
            {
                // A failure with no response, such as a name or connection error, has no body to
                // read and so is rethrown.
                if (exp.Response == null)
                {
                    throw;
                }
                // An error status such as a SOAP fault still carries a body, which is read below
                // just like a success.
                response = exp.Response;
            }

            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
