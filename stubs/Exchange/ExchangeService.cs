// Stand-in for Microsoft.Exchange.WebServices.Data, the EWS managed API: the members the add-in
// calls. ResolveName sends a real ResolveNames request to Url with the credentials and throws
// when the server cannot be reached or refuses it.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }

    public class WebCredentials
    {
        public WebCredentials(string username, string password)
        {
            Credential = new NetworkCredential(username, password);
        }

        internal NetworkCredential Credential { get; private set; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; private set; }
        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// Returns nothing here; the EWS managed API's ResolveName returns a
        /// NameResolutionCollection holding the matches.
        /// </summary>
        public void ResolveName(string nameToResolve, ResolveNameSearchLocation parameters, bool returnContactDetails)
        {
            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" " +
                "xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                "<soap:Header><t:RequestServerVersion Version=\"" + RequestedServerVersion + "\"/></soap:Header>" +
                "<soap:Body><m:ResolveNames ReturnFullContactData=\"" + returnContactDetails.ToString().ToLowerInvariant() +
                "\" SearchScope=\"" + (parameters == ResolveNameSearchLocation.DirectoryOnly ? "ActiveDirectory" : parameters.ToString()) + "\">" +
                "<m:UnresolvedEntry>" + System.Security.SecurityElement.Escape(nameToResolve) + "</m:UnresolvedEntry>" +
                "</m:ResolveNames></soap:Body></soap:Envelope>";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Credentials = Credentials == null ? null : Credentials.Credential;
            // This uses a fixed 10-second timeout; ExchangeService has a settable Timeout of 100
            // seconds by default.
            request.Timeout = 10000;
            byte[] body = Encoding.UTF8.GetBytes(soap);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // Connection and HTTP errors leave GetResponse as an unwrapped WebException; the
            // managed API reports such failures as ServiceRequestException.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string answer = reader.ReadToEnd();
                if (!answer.Contains("ResolveNamesResponse"))
                {
                    throw new ServiceRequestException("The server did not answer the ResolveNames request.");
                }
            }
        }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }
}
