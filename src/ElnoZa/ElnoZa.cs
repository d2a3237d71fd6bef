/*
 * A client for an HTTP service that shares files: the caller authenticates, uploads one or more
 * files, then completes a share whose options are gathered in a WelderixShareEvent, and can later
 * cancel or query a share by its id. Authenticate stores a server-returned correlation value;
 * every later request sends it in a header and returns false without contacting the server while
 * it is null. Each successful upload appends a server-returned document value to a pending list,
 * which ShareComplete writes into its XML body and clears once the server answers "ok". Every
 * parsed reply updates the error code and message, a 404 reply or a WebException without an HTTP
 * response makes the call return false, and other HTTP error statuses are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.IO;

namespace ElnoZa
{
    /// <summary>
    /// Options for one share completion; ShareComplete reads them and, on success without email
    /// addresses, writes ShareUrl and ShareId back into the same object.
    /// </summary>
    public class WelderixShareEvent
    {
        // user parameters
        public string DownloadLimit { get; set; }

        /// <summary>
        /// A whole number of days kept as text; "0" leaves it out of the request, and any other
        /// value must parse as Int32 or ShareComplete fails with code "501".
        /// </summary>
        public string ExpireDays { get; set; }

        /// <summary>
        /// Set by ShareComplete only when the share had no email addresses; otherwise it keeps
        /// whatever value it had.
        /// </summary>
        public string ShareUrl { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Sent escaped inside a pw element only when not null, so an empty string still produces
        /// an empty element.
        /// </summary>
        public string SharePassword { get; set; }

        public string ShareId { get; set; }

        /// <summary>
        /// Both limits start at "0" so ShareComplete omits them; ShareComplete calls Equals on
        /// them, so setting either to null makes it throw NullReferenceException.
        /// </summary>
        public WelderixShareEvent()
        {// initiate with these two parameters
            DownloadLimit = "0";
            ExpireDays = "0";
        }

        /// <summary>
        /// Accumulates addresses in assignment order; duplicates are kept and each one becomes its
        /// own email element.
        /// </summary>
        private List<string> Emails = new List<string>();
        /// <summary>
        /// Write-only: each assignment appends one address instead of replacing, so assigning two
        /// values yields a list of two.
        /// </summary>
        public string EmailAdr
        {
            set { Emails.Add(value); }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made through it affect the next
        /// ShareComplete.
        /// </summary>
        public List<string> GetEmails()
        {
            return Emails;
        }
    }
    
    /// <summary>
    /// One shareentry from a SHAREDETAILS reply; the string properties are null when their element
    /// is absent, while the bool properties come from elements that must be present.
    /// </summary>
    public class ShareDetails
    {
        // share entry details
        public string FileName { get; set; }

        public string FileSize { get; set; }

        public string ShareTime { get; set; }

        public string ExpireTime { get; set; }

        public string FirstDownload { get; set; }

        public string LatestDownload { get; set; }

        public string Comment { get; set; }

        public string DownloadLimit { get; set; }

        public string DownloadCount { get; set; }

        public bool SenderCanceled { get; set; }

        public bool Expired { get; set; }

        public bool HitMaxDownload { get; set; }

        public bool Finished { get; set; }
    }

    /// <summary>
    /// Holds one session's state, so requests on an instance depend on the calls made before them:
    /// Authenticate first, then uploads, then ShareComplete.
    /// </summary>
    public class WelderixClient
    {
        /*  internal variable */

        string URI = "http://localhost:3152/ElnoZa/ElnoZa.ashx";

        /// <summary>
        /// Hold the last values read from a reply or set by ShareComplete's local checks; they are
        /// not reset at the start of a call, so after a call that parsed no reply they still show
        /// the previous result.
        /// </summary>
        string errorCode = "";
        string errorMessage = "";

        /// <summary>
        /// Null until Authenticate gets an "ok" reply; a later failed Authenticate leaves the
        /// earlier value in place.
        /// </summary>
        string welderixCorrelation = null;
        /// <summary>
        /// Document values from successful uploads that are waiting for a successful ShareComplete.
        /// </summary>
        List<string> uploadCorrelation = new List<string>();

        /// <summary>
        /// Null until ShareDetails succeeds, then replaced by each later successful call.
        /// </summary>
        List<ShareDetails> shareDetails = null;

        //**** External called functions ***************
        public WelderixClient()
        {
        }

        public string GetErrorCode()
        {
            return errorCode;
        }

        public string GetErrorMessage()
        {
            return errorMessage;
        }

        /// <summary>
        /// Proves the password without sending it: the password is hashed, then joined with the
        /// lower-cased id and a timestamp and hashed again; the id and timestamp travel in headers
        /// so the server can rebuild the same string, for example "bob++&lt;32 hex
        /// digits&gt;++&lt;timestamp&gt;".
        /// </summary>
        public bool Authenticate(string id, string pw)
        {
            bool retVal = false;
            //gets hash for (id++hash(pw)++timestamp)
            id = id.ToLower();
            // The "U" format converts local time to universal time and writes it with the current
            // culture's long date and time pattern; this exact string is both hashed and sent, so
            // the two must stay identical.
            string timestamp = DateTime.Now.ToString("U");
            string authHash = null;

            using (MD5 md5Hash = MD5.Create())
            {
                authHash = GetMd5Hash(md5Hash, pw);
                authHash = id + "++" + authHash + "++" + timestamp;
                authHash = GetMd5Hash(md5Hash, authHash);
            }

            //gets the ElnoZa response
            string Response = "";
            try
            {
                using (WebClient myWebClient = new WebClient())
                {
                    // Set headers.
                    myWebClient.Headers.Add("x-welderix-auth", id + "," + authHash);
                    myWebClient.Headers.Add("x-welderix-date", timestamp);
                    myWebClient.Headers.Add("x-welderix-request", "AUTH");

                    using (Stream data = myWebClient.OpenRead(URI))
                    {
                        using (StreamReader reader = new StreamReader(data))
                        {
                            Response = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Only a 404 is turned into a false result; a WebException with no HTTP response,
                // such as a failed connection, is swallowed and leaves Response empty, which also
                // ends in false.
                if (e.Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;

                    if (status == HttpStatusCode.NotFound)
                    {
                        Response = null;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            // An empty body is treated like a failure and is never passed to the XML parser.
            if (Response != null && Response.Length > 0)
            {
                // parse XML to check response content
                XDocument xdoc = XDocument.Parse(Response);
                // The reply must carry result, errcode and errmsg elements; if one is missing,
                // Element returns null and reading Value throws NullReferenceException.
                string result = xdoc.Root.Element("result").Value;

                errorCode = xdoc.Root.Element("errcode").Value;
                errorMessage = xdoc.Root.Element("errmsg").Value;

                if (result.Equals("ok"))
                {
                    welderixCorrelation = xdoc.Root.Element("corr").Value;
                    retVal = true;
                }
            }

            return retVal;
        }

        // Share document request

        public bool ShareUpload(string folderName, string filePath, string fileName)
        {
            // Starts true and is cleared by any WebException or by a reply whose result is not
            // "ok".
            bool retVal = true;

            // Uploading needs a session; without one nothing is sent and the error fields keep
            // their old values.
            if (welderixCorrelation == null)
            {
                return false;
            }

            string Response = null;
            try
            {
                using (WebClient myWebClient = new WebClient())
                {
                    // Set headers.
                    myWebClient.Headers.Add("x-welderix-corr", welderixCorrelation);
                    myWebClient.Headers.Add("x-welderix-folder", folderName);
                    myWebClient.Headers.Add("x-welderix-filename", fileName);
                    myWebClient.Headers.Add("x-welderix-request", "SHAREPUT");

                    myWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                    // WebClient reads the file at filePath and posts it; the reply bytes are
                    // decoded as UTF-8 before parsing.
                    byte[] bytes = myWebClient.UploadFile(URI, "POST", filePath);
                    Response = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
            }
            catch (WebException e)
            {
                // Any WebException fails the upload; a 404 or a failure with no HTTP response
                // returns false with Response still null, so nothing is parsed.
                retVal = false;
                if (e.Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;

                    if (status != HttpStatusCode.NotFound)
                    {
                        throw e;
                    }
                }
            }

            // Only null is checked here, so an empty reply body reaches XDocument.Parse, which
            // throws XmlException.
            if (Response != null)
            {
                // parse XML to check response content
                XDocument xdoc = XDocument.Parse(Response);
                string result = xdoc.Root.Element("result").Value;

                errorCode = xdoc.Root.Element("errcode").Value;
                errorMessage = xdoc.Root.Element("errmsg").Value;

                if (result.Equals("ok"))
                {
                    // The order of successful uploads is the order of the doccorr elements in the
                    // later ShareComplete body.
                    uploadCorrelation.Add(xdoc.Root.Element("docinfo").Value);
                }
                else
                {
                    retVal = false;
                }
            }

            return retVal;

        }

        //Share completion request 
        public bool ShareComplete(WelderixShareEvent welderixShare)
        {
            bool retVal = true;
            bool sendToEmails = false;

            if (welderixCorrelation == null)
            {
                return false;
            }

            // At least one upload must be pending since the last successful completion, otherwise
            // no request is made.
            if (uploadCorrelation.Count == 0)
            {
                // No files were uploaded 
                return false;
            }

            // build  xml body
            string Response = null;
            StringBuilder myStringBuilder = new StringBuilder();

            myStringBuilder.Append("<sharecomplete version=\"1.0.1\">");
            // add share comment, if any

            if (welderixShare.Comment != null)
            {
                myStringBuilder.Append("<comment>");
                // SecurityElement.Escape replaces <, >, &, " and ' with entities so user text
                // cannot break the XML body.
                myStringBuilder.Append(SecurityElement.Escape(welderixShare.Comment));
                myStringBuilder.Append("</comment>");
            }

            // add share PW, if any
            if (welderixShare.SharePassword != null)
            {
                myStringBuilder.Append("<pw>");
                myStringBuilder.Append(SecurityElement.Escape(welderixShare.SharePassword));
                myStringBuilder.Append("</pw>");
            }            
            
            // add DownLoadLimit, if any
            if (!welderixShare.DownloadLimit.Equals("0"))
            {
            
                // Convert.ToInt32 is used only as a check and the original text is written
                // unchanged: "12" is sent as is, while "abc" (FormatException) or "99999999999"
                // (OverflowException) sets code "501" and returns before anything is sent.
                bool isNumber = true;
                try
                {
                    Convert.ToInt32(welderixShare.DownloadLimit);
                }
                catch (OverflowException)
                {
                    isNumber = false;
                }
                catch (FormatException)
                {
                    isNumber = false;
                }

                if (isNumber)
                {
                    myStringBuilder.Append("<downloadlimit>");
                    myStringBuilder.Append(welderixShare.DownloadLimit);
                    myStringBuilder.Append("</downloadlimit>");
                }
                else
                {
                    errorCode = "501";
                    errorMessage = "Bad downloadlimit";
                    return false;
                }
            }

            // add ExpireDays, if any
            if (!welderixShare.ExpireDays.Equals("0"))
            {
             
                // Same check as the download limit, with its own message; a bad value here also
                // returns before the body is sent.
                bool isNumber = true;
                try
                {
                    Convert.ToInt32(welderixShare.ExpireDays);
                }
                catch (OverflowException)
                {
                    isNumber = false;
                }
                catch (FormatException)
                {
                    isNumber = false;
                }

                if (isNumber)
                {
                    myStringBuilder.Append("<expiredays>");
                    myStringBuilder.Append(welderixShare.ExpireDays);
                    myStringBuilder.Append("</expiredays>");
                }
                else
                {
                    errorCode = "501";
                    errorMessage = "Bad expiredays";
                    return false;
                }
            }

            // add list of emails, if any
            if (welderixShare.GetEmails().Count > 0)
            {
                // Each address is escaped separately; the flag set below decides later whether the
                // URL and id are read from the reply.
                myStringBuilder.Append("<emaillist>");
                foreach (string s in welderixShare.GetEmails())
                {
                    myStringBuilder.Append("<email>");
                    myStringBuilder.Append(SecurityElement.Escape(s));
                    myStringBuilder.Append("</email>");
                }
                myStringBuilder.Append("</emaillist>");
                sendToEmails = true;
            }

            myStringBuilder.Append("<doclist>");
            foreach (string s in uploadCorrelation)
            {
                myStringBuilder.Append("<doccorr>");
                // The document values are written as the server returned them, without escaping.
                myStringBuilder.Append(s);
                myStringBuilder.Append("</doccorr>");
            }
            myStringBuilder.Append("</doclist>");
            myStringBuilder.Append("</sharecomplete>");


            try
            {

                using (WebClient myWebClient = new WebClient())
                {
                    // Set headers.
                    myWebClient.Headers.Add("x-welderix-corr", welderixCorrelation);
                    myWebClient.Headers.Add("x-welderix-request", "SHARECOMPLETE");

                    myWebClient.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    // UploadString sends the body with POST when no method is given, returning the
                    // reply as a string.
                    Response = myWebClient.UploadString(URI, myStringBuilder.ToString());
                }
            }
            catch (WebException e)
            {
                // As in ShareUpload, every WebException fails the call and only non-404 HTTP
                // errors escape it.
                retVal = false;
                if (e.Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;

                    if (status != HttpStatusCode.NotFound)
                    {
                        throw e;
                    }
                }
            }

            if (Response != null)
            {
                // parse XML to check response content
                XDocument xdoc = XDocument.Parse(Response);
                string result = xdoc.Root.Element("result").Value;

                errorCode = xdoc.Root.Element("errcode").Value;
                errorMessage = xdoc.Root.Element("errmsg").Value;

                if (result.Equals("ok"))
                {
                    // The pending list is emptied only on "ok"; after a failure the same documents
                    // stay queued, so a retry sends them again together with any new uploads.
                    uploadCorrelation.Clear();
                    // A share sent to email addresses gets no url or shareid read from the reply,
                    // so those elements are not required then.
                    if (!sendToEmails)
                    {
                        welderixShare.ShareUrl = xdoc.Root.Element("url").Value;
                        welderixShare.ShareId = xdoc.Root.Element("shareid").Value;
                    }
                }
                else
                {
                    retVal = false;
                }
                    
            }

            return retVal;
        }

        /// <summary>
        /// Asks the server to cancel the share with the given id; true only when the reply's result
        /// is "ok".
        /// </summary>
        public bool ShareCancel(string shareId)
        {
            bool retVal = false;

            if (welderixCorrelation == null)
            {
                return false;
            }

            //gets the ElnoZa response
            string Response = "";
            try
            {
                using (WebClient myWebClient = new WebClient())
                {
                    // Set headers.
                    myWebClient.Headers.Add("x-welderix-corr", welderixCorrelation);
                    myWebClient.Headers.Add("x-welderix-shareid", shareId);
                    myWebClient.Headers.Add("x-welderix-request", "SHARECANCEL");

                    using (Stream data = myWebClient.OpenRead(URI))
                    {
                        using (StreamReader reader = new StreamReader(data))
                        {
                            Response = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;

                    if (status == HttpStatusCode.NotFound)
                    {
                        Response = null;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            if (Response != null && Response.Length > 0)
            {
                // parse XML to check response content
                XDocument xdoc = XDocument.Parse(Response);
                string result = xdoc.Root.Element("result").Value;

                errorCode = xdoc.Root.Element("errcode").Value;
                errorMessage = xdoc.Root.Element("errmsg").Value;

                if (result.Equals("ok"))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// On an "ok" reply, parses every shareentry under sharedetails and stores the list for
        /// GetShareDetails.
        /// </summary>
        public bool ShareDetails(string shareId)
        {
            bool retVal = false;

            if (welderixCorrelation == null)
            {
                return false;
            }

            //gets the ElnoZa response
            string Response = "";
            try
            {
                using (WebClient myWebClient = new WebClient())
                {
                    // Set headers.
                    myWebClient.Headers.Add("x-welderix-corr", welderixCorrelation);
                    myWebClient.Headers.Add("x-welderix-shareid", shareId);
                    myWebClient.Headers.Add("x-welderix-request", "SHAREDETAILS");

                    using (Stream data = myWebClient.OpenRead(URI))
                    {
                        using (StreamReader reader = new StreamReader(data))
                        {
                            Response = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)e.Response).StatusCode;

                    if (status == HttpStatusCode.NotFound)
                    {
                        Response = null;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            if (Response != null && Response.Length > 0)
            {
                // parse XML to check response content
                XDocument xdoc = XDocument.Parse(Response);
                string result = xdoc.Root.Element("result").Value;

                errorCode = xdoc.Root.Element("errcode").Value;
                errorMessage = xdoc.Root.Element("errmsg").Value;

                if (result.Equals("ok"))
                {
                    // The explicit string casts give null for absent elements, while the bool
                    // casts throw for an absent element or non-boolean text; the query runs at
                    // ToList, so such a throw leaves shareDetails unchanged although the error
                    // fields were already updated.
                    var sd = from data in xdoc.Root.Elements("sharedetails").Elements("shareentry")

                                  select new ShareDetails
                                  {
                                      FileName = (string)data.Element("filename"),
                                      FileSize = (string)data.Element("filesize"),
                                      ShareTime = (string)data.Element("sharetime"),
                                      ExpireTime = (string)data.Element("expiretime"),
                                      FirstDownload = (string)data.Element("firstdownload"),
                                      LatestDownload = (string)data.Element("latestdownload"),
                                      Comment = (string)data.Element("comment"),
                                      DownloadLimit = (string)data.Element("downloadlimit"),
                                      DownloadCount = (string)data.Element("downloadcount"),
                                      SenderCanceled = (bool)data.Element("sendercanceled"),
                                      Expired = (bool)data.Element("expired"),
                                      HitMaxDownload = (bool)data.Element("maxdownload"),
                                      Finished = (bool)data.Element("finished")
                                  };

                    // An "ok" reply with no entries stores an empty list rather than null.
                    shareDetails = sd.ToList();
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns null before the first successful ShareDetails call, otherwise the stored list
        /// itself rather than a copy.
        /// </summary>
        public List<ShareDetails> GetShareDetails()
        {
            return shareDetails;
        }

        //***** Internal Calls ***************

        static string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lower-case hex digits per byte, so byte 10 becomes "0a" and the
                // 16-byte MD5 digest becomes 32 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
