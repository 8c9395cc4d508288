/*
 * Uploads a document, its PDF copy or both into the SharePoint folder linked to the current CRM
 * record, and offers separate checks against a SharePoint site. SharePointStandardUpload asks the
 * service in Dynamics._orgServ for the record's document location and resolves its absolute and
 * site collection URLs. It then hands the site collection and the folder's relative path to
 * SharePointOnlineUpload, which writes the file in one request or in 2 MB slices.
 * CheckSharepointCredentials chooses online or network credentials from the static user name and
 * password. SiteCheck and DocCheck post RPC calls to author.dll through SendCheckRequest and
 * search the reply text. Failures are logged and reported through Logger rather than thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceModel;
using System.Net;
using System.Security;
using Microsoft.Crm.Sdk.Messages;
using System.Text;
using Microsoft.SharePoint.Client;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Web;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using System.Runtime;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace Uploadbutton
{
    /// <summary>
    /// The credential and status fields are static, so all instances share them. The two upload
    /// methods are static too and read the record data from UploadExtensibility rather than from an
    /// instance.
    /// </summary>
    class SharePoint
    {

        #region SharePoint-Informationen

        /// <summary>
        /// Account for explicit credentials. When it is empty, CheckSharepointCredentials skips
        /// explicit credentials and SendCheckRequest keeps the default Windows credentials. A value
        /// containing a backslash is split into domain and user by SendCheckRequest.
        /// </summary>
        internal static string _spUserName = "";
        /// <summary>
        /// Plain-text password paired with _spUserName. CheckSharepointCredentials copies it
        /// character by character into a SecureString, while SendCheckRequest passes it on
        /// unchanged.
        /// </summary>
        private static string _spPassword = "";
        private static bool _spSavePw = false;
        internal DocumentProps _myProps =null;
        private static string _pdfPath = "";

        /// <summary>
        /// CheckSharepointCredentials sets this to "Online" when an online authentication cookie
        /// was obtained and to "Local" when it falls back to a network credential. It stays
        /// unchanged when no credentials are given.
        /// </summary>
        private static string _sharePointType = "";

        #endregion

        #region Sharepoint Credentials
        /// <summary>
        /// Returns true when an ExecuteQuery that loads the root Web succeeds with the chosen
        /// credentials, and false after logging any exception. Without a user name and password,
        /// the context's default credentials are what gets tested, not any entered ones.
        /// </summary>
        private bool CheckSharepointCredentials(string sharepointUrl)
        {
            Logger.WriteLog(Debug: false, "CheckSharepointCredentials", "SharepointUrl: " + sharepointUrl);
            // Die Zugangsdaten werden entweder anhand der Eingabe in den Zugangsdaten-Feldern gesetzt.
            // Dieses Vorgehen muss gewählt werden, falls entweder der aktuelle User keine Lesrechte auf
            // die Sharepoint-Instanz besitzt oder die Sharepoint-Instanz nicht lokal angebunden ist
            SecureString sharepointPw = new SecureString();

            // The SecureString is filled before the try so that both the online and the network
            // credential can be built from it. An empty password yields an empty SecureString.
            foreach (char c in _spPassword)
            {
                sharepointPw.AppendChar(c);
            }

            // Hier wird getestet, ob die Zugangsdaten gültig sind
            try
            {
                using (ClientContext spCon = new ClientContext(sharepointUrl))
                {
                    // Guard-Clauses für die Credentials, da als Standard die Windows-Credentials verwendt werden.
                    //  Dadurch wird auch kein Fehler ausgeworfen, wenn keine gültigen Credentials angegeben sind.
                    //  Dennoch darf der Fehler nicht direkt geschluckt werden, weil sich so Zugriffsprobleme ergeben
                    if (!String.IsNullOrEmpty(_spUserName) && !String.IsNullOrEmpty(_spPassword))
                    {
                        // If the constructor throws, the error is logged and onlineCred stays
                        // null, which forces the network-credential branch below.
                        SharePointOnlineCredentials onlineCred = null;
                        string onlineAuthCookie = String.Empty;
                        try
                        {
                            onlineCred = new SharePointOnlineCredentials(_spUserName, sharepointPw);
                        }
                        catch (Exception exCredentialChange)
                        {
                            Logger._lastError = exCredentialChange.Message;
                            Logger.WriteLog(Debug: false, "CheckSharepointOnlineCredentials", Logger._lastError);
                        }

                        if (onlineCred != null)
                        {
                            // GetAuthenticationCookie sits outside the inner try. An exception
                            // here therefore reaches the outer catch, and the method returns false
                            // without trying network credentials.
                            onlineAuthCookie = onlineCred.GetAuthenticationCookie(new Uri(sharepointUrl));
                        }

                        // An empty cookie, whether from a failed constructor or an empty return
                        // value, leads to the local case: the same account is sent as a
                        // NetworkCredential.
                        if (String.IsNullOrEmpty(onlineAuthCookie))
                        {
                            NetworkCredential netCredential = new NetworkCredential(_spUserName, sharepointPw);
                            spCon.Credentials = netCredential;
                            _sharePointType = "Local";
                        }
                        else
                        {
                            spCon.Credentials = onlineCred;
                            _sharePointType = "Online";
                        }
                    }
                    else // Falls keine Credentials angegeben werden
                    {
                        Logger.WriteLog(Debug: false, "CheckSharepointCredentials", "keine SHP-Credentials");
                    }

                    Web spWeb = spCon.Web;
                    spCon.Load(spWeb);

                    // This is the only round trip to the server. Its success is taken as proof of
                    // access, and any failure is turned into false by the catch.
                    spCon.ExecuteQuery();

                    
                }

                // wenn User Zugriff hat, sind auch die Credentials gültig

                return true;
            }
            catch (Exception exCredCheck)
            {
                // Both texts carry the exception type name along with the message, so log entries
                // show which kind of failure occurred.
                Logger.SetLastError("falsche Credentials - " + exCredCheck.Message + " - Type: " + exCredCheck.GetType().Name,
                                    "wrong credentials - " + exCredCheck.Message + " - type: " + exCredCheck.GetType().Name);

                Logger.WriteLog(Debug: false, "CheckSharepointCredentials", Logger._lastError);

                return false;
            }
        }
        #endregion

        /// <summary>
        /// Concatenates spUrl and siteColl directly, so siteColl must end with a slash. For
        /// example, spUrl "srv/" and siteColl "sites/a/" give
        /// "srv/sites/a/_vti_bin/_vti_aut/author.dll".
        /// </summary>
        private CheckStatus SiteCheck(string spUrl, string siteColl)
        {
            string rpcUrl = spUrl + siteColl + "_vti_bin/_vti_aut/author.dll";

            Logger.WriteLog(Debug: false, "Site Check", "start request");

            try
            {
                // Asks for metadata on global.asa in the site. The tabs and spaces inside the
                // template become part of the posted body, and SendCheckRequest replaces {0} with
                // the URL-encoded method name.
                string serviceResult = SendCheckRequest(rpcUrl, "getDocsMetaInfo: 12.0.0.4518",
                "method={0}\r\n\t\t\t\t\t\t\t\t        &url_list=[global.asa]\r\n\t\t\t\t\t\t\t\t        &listHiddenDocs=false\r\n\t\t\t\t\t\t\t\t        &listLinkInfo=true");

                // Status 327684 in the RPC reply marks a missing page; any reply without it counts
                // as Exist.
                if (serviceResult.IndexOf("\n<li>status=327684") == -1) // Seite gefunden
                    return CheckStatus.Exist;
                else
                    return CheckStatus.Lack;

            }
            catch (Exception exc)
            {
                // Besides transport errors, this also catches the NullReferenceException raised by
                // IndexOf when SendCheckRequest returned null, so a failed request ends as
                // CheckStatus.Error.
                Logger.WriteLog(Debug: true, "Site Check", exc.Message);
                Logger._lastError = exc.Message;
                return CheckStatus.Error;
            }
        }

        /// <summary>
        /// Posts checkCall, with {0} replaced by the encoded method and a trailing newline added,
        /// as a UTF-8 body to serviceName. Returns the whole reply decoded as UTF-8. HTTP and other
        /// failures are logged and return null instead of throwing, so callers must expect null.
        /// </summary>
        private string SendCheckRequest(string serviceName, string method, string checkCall)
        {
            // Encoding happens before formatting. "list documents: 12.0.0.4518" becomes
            // "list+documents%3a+12.0.0.4518", and only that encoded text is inserted at {0}.
            method = HttpUtility.UrlEncode(method);
            checkCall = string.Format(checkCall, method);

            try
            {
                byte[] requestBuffer = System.Text.Encoding.UTF8.GetBytes(checkCall + "\n");

                HttpWebRequest request = WebRequest.Create(serviceName) as HttpWebRequest;
                if (request != null)
                {
                    // The default network credentials are the fallback. They are replaced below
                    // whenever a user name is set, even if the password is empty.
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;

                    //execution with explicit sharepoint credentials
                    if (!String.IsNullOrEmpty(_spUserName))
                    {
                        NetworkCredential nwc = new NetworkCredential();
                        string domain = _spUserName;
                        nwc.Domain = (domain.Contains("\\") ? domain.Split('\\')[0] : "");
                        nwc.UserName = (domain.Contains("\\") ? domain.Split('\\')[1] : domain);
                        nwc.Password = _spPassword;
                        request.Credentials = nwc;
                    }

                    request.Method = "POST";
                    // The Content-Type and the X-Vermeer-Content-Type header are both set to the
                    // same RPC form encoding.
                    request.ContentType = "application/x-vermeer-urlencoded";
                    request.Headers.Add("X-Vermeer-Content-Type", "application/x-vermeer-urlencoded");
                    // ContentLength must equal the byte count, not the string length, because
                    // UTF-8 can use several bytes for one character.
                    request.ContentLength = requestBuffer.Length;

                    using (Stream outStream = request.GetRequestStream())
                    {
                        outStream.Write(requestBuffer, 0, requestBuffer.Length);

                        WebResponse response = request.GetResponse();

                        int offset;
                        long responseLength = response.ContentLength;
                        bool fixedSize = false;

                        // A ContentLength of -1 means the server sent no length. The flag then
                        // marks that case, and reading starts with a 2097152-byte buffer that
                        // grows as needed.
                        if (responseLength == -1)
                        {
                            fixedSize = true;
                            responseLength = 2097152; // 2 MB initial buffer
                        }

                        // With a known length the buffer is exact. The cast to int requires that
                        // length to fit in an int.
                        byte[] responseBuffer = new byte[(int)responseLength];

                        using (Stream respStream = response.GetResponseStream())
                        {
                            offset = 0;
                            int dataReceived;
                            do
                            {
                                // Read asks only for the remaining free space. Once a known-length
                                // buffer is full, the requested count is 0 and Read returns 0.
                                // Read also returns 0 at end of stream, which ends the loop.
                                dataReceived = respStream.Read(responseBuffer, offset, (int)responseLength - offset);
                                offset += dataReceived;

                                // Traced for a 3 MB reply of unknown length: the first 2097152
                                // bytes fill the buffer, which is copied into a 4194304-byte
                                // array. The remaining 1048576 bytes follow, the next Read returns
                                // 0, and the trim below cuts the array to 3145728 bytes.
                                if (fixedSize && offset == responseLength)
                                {
                                    responseLength += 2097152; // add 2 MB

                                    byte[] newbuffer = new byte[(int)responseLength];
                                    System.Buffer.BlockCopy(responseBuffer, 0, newbuffer, 0, offset);
                                    responseBuffer = newbuffer;
                                }

                            } while (dataReceived != 0);
                        }

                        // Cuts the grown buffer to the bytes actually received, so the unused zero
                        // bytes at its end are not decoded into the returned string.
                        if (fixedSize)
                        {
                            byte[] newbuffer = new byte[offset];
                            System.Buffer.BlockCopy(responseBuffer, 0, newbuffer, 0, offset);
                            responseBuffer = newbuffer;
                        }

                        return System.Text.Encoding.UTF8.GetString(responseBuffer);
                    }
                }
                else
                {
                    // The as-cast yields null when WebRequest.Create returns a non-HTTP request
                    // type, so nothing is sent. In that case only a log line is written.
                    Logger.WriteLog(true, "RPC Call", "HttpWebRequest ist null");
                    return null;
                }
            }
            catch (WebException webex)
            {
                Logger.WriteLog(Debug: false, "SendCheckRequest", "Request zunächst fehlgeschlagen");
                Logger._lastError = webex.Message;

                // test for authorization problems
                if (webex.Status == WebExceptionStatus.ProtocolError && webex.Response != null)
                {
                    // Reached only for a protocol error that carries a response. A 401 is logged
                    // as wrong credentials, any other status with the exception message, and both
                    // cases return null.
                    HttpWebResponse webResponse = (HttpWebResponse)webex.Response;
                    if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logger.WriteLog(Debug: false, "SendCheckRequest", "falsche Credentials");

                        Logger.WriteLog(true, "SendCheckRequest", "Credential Abfrage wurde abgebrochen: " + webResponse.StatusDescription);
                        return null;
                    }
                    Logger.WriteLog(true, "SendCheckRequest", webex.Message);
                    return null;
                }
                else
                {
                    Logger.WriteLog(true, "SendCheckRequest", webex.Message);
                    return null;
                }
            }
            catch (Exception exc)
            {
                Logger.WriteLog(true, "SendCheckRequest", exc.Message);
                Logger._lastError = exc.Message;
                return null;
            }
        }

        /// <summary>
        /// Lists the files and folders of the site root without recursion, including child webs.
        /// Returns Exist when the reply contains a line that starts with document_name= followed by
        /// folderPath; the comparison is a prefix match on that text. A null reply makes IndexOf
        /// throw, which yields Error.
        /// </summary>
        private CheckStatus DocCheck(string siteColl, string folderPath)
        {
            // Unlike SiteCheck, siteColl is used on its own here, so it must already be the full
            // site URL ending with a slash.
            string rpcUrl = siteColl + "_vti_bin/_vti_aut/author.dll";

            Logger.WriteLog(Debug: false, "Document Check", "start request");

            try
            {
                // The verbatim string keeps its line breaks and tabs in the posted body; only {0}
                // is replaced.
                string serviceResult = SendCheckRequest(rpcUrl, "list documents: 12.0.0.4518",
                @"method={0}
					&service_name=/
					&listHiddenDocs=false
					&listExplorerDocs=false
					&listRecurse=false
					&listFiles=true
					&listFolders=true
					&listLinkInfo=true
					&listIncludeParent=true
					&listDerived=false
					&listBorders=false
					&listChildWebs=true
					&initialUrl=url");

                if (serviceResult.IndexOf("\n<li>document_name=" + folderPath) != -1) // Ordner gefunden
                    return CheckStatus.Exist;
                else
                    return CheckStatus.Lack;
            }
            catch (Exception exc)
            {
                Logger.WriteLog(Debug: true, "Document Check", exc.Message);
                Logger._lastError = exc.Message;
                return CheckStatus.Error;
            }
        }

        /// <summary>
        /// Resolves the SharePoint folder of the record in UploadExtensibility._myProps and uploads
        /// documentFullName, the PDF at UploadExtensibility._pdfPath, or both. A failure while
        /// resolving the location logs and returns, so nothing is uploaded when the location or its
        /// URLs cannot be determined.
        /// </summary>
        internal static void SharePointStandardUpload(string documentFullName) 
        {
            string sharepointServerUrl = "";
            string siteCollectionUrl = "";
            string sharepointFolderPath = "";
            string relativeUrl = "";

            try
            {
                    // Both values are XML-escaped because they are concatenated into FetchXML
                    // attribute values, where a quote or angle bracket would otherwise end the
                    // attribute or element early.
                    string sTypeName = SecurityElement.Escape(UploadExtensibility._myProps.TypeName);            // z.b. "Account" (angezeigter Typ), 'account' in Fetch
                    string sTypeId = SecurityElement.Escape(UploadExtensibility._myProps.EntityId);              // z.B."8F389F44-41E9-1E38-8FED-970FCCB311D2"

                    // Querystring für Ordnerabfrage vorbereiten
                    string documentFetchXml =
                           "<fetch distinct='false' mapping='logical' returntotalrecordcount='true' page='1' count='10' no-lock='false'>\r\n" +
                           "                        <entity name='sharepointdocument'>\r\n" +
                           "                               <attribute name='documentid' />\r\n" +
                           "                               <filter>\r\n" +
                           "                                    <condition attribute='isrecursivefetch' operator='eq' value='0' />\r\n" +
                           "                               </filter>\r\n" +
                           "                               <link-entity name='" + sTypeName + "' from='" + sTypeName + "id' to='regardingobjectid'>\r\n" +
                           "                                    <filter type='and'>\r\n" +
                           "                                        <condition attribute='" + sTypeName + "id' operator='eq' value='" + sTypeId + "' />\r\n" +
                           "                                    </filter>\r\n" +
                           "                               </link-entity>\r\n" +
                           "                        </entity>\r\n" +
                           "                    </fetch>";

                    EntityCollection docListColl;
                    try
                    {
                        // Fetches up to 10 sharepointdocument rows of the record without
                        // recursion. Only their count is logged, and a failure here is logged
                        // without stopping the upload.
                        EntityCollection ec = Dynamics._orgServ.RetrieveMultiple(new FetchExpression(documentFetchXml));
                        Logger.WriteLog(Debug: false, "SharePoint Upload RPC", "Abfrage für Sharepoint Document durchgeführt: " + ec.Entities.Count);
                    }
                    catch (Exception exRetrieveListLocationRights)
                    {
                        Logger.WriteLog(Debug: false, "SharePoint Upload RPC", "Abfrage für Sharepoint Document fehlgeschlagen: " + exRetrieveListLocationRights.Message);
                    }

                    // Progress is set to 80 after the first query, whether or not it succeeded.
                    UploadExtensibility._uplBar.Value = 80;

                    // Ordner des Datensatzes ermitteln
                    docListColl = new EntityCollection();
                    // Fetches document locations whose regardingobjectid equals the record id, up
                    // to 5000 in one page. Unlike the query above, a failure here ends the method.
                    string locationFetchXml =
                                           "<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>\r\n" +
                                           "                                            <entity name='sharepointdocumentlocation'>\r\n" +
                                           "                                            <attribute name='sharepointdocumentlocationid' />\r\n" +
                                           "                                            <filter type='and'>\r\n" +
                                           "                                                <condition attribute='regardingobjectid' operator='eq' value='" + sTypeId + "' />\r\n" +
                                           "                                            </filter>\r\n" +
                                           "                                        </entity>\r\n" +
                                           "                                    </fetch>";

                    try
                    {
                        docListColl = Dynamics._orgServ.RetrieveMultiple(new FetchExpression(locationFetchXml));
                    }
                    catch (Exception exRetrieveListLoc)
                    {
                        Logger.WriteLog(Debug: true, "SharePoint Upload RPC", "Die Sharepoint Document Locations konnten nicht abgefragt werden: " + exRetrieveListLoc.Message);
                        Logger._lastError = exRetrieveListLoc.Message;
                        return;
                    }
                    // Only the first returned location is used. With several locations for one
                    // record, the order the service returns them in decides the target folder.
                    if (docListColl.Entities.Count > 0)
                    {
                        Guid docListLocationId = (Guid)docListColl.Entities[0]["sharepointdocumentlocationid"];
                        // RetrieveAbsoluteAndSiteCollectionUrl resolves the location's full URL
                        // and its site collection URL. The empty response created below is
                        // replaced by the Execute result, or the method returns on error.
                        RetrieveAbsoluteAndSiteCollectionUrlRequest sharePointReq = new RetrieveAbsoluteAndSiteCollectionUrlRequest()
                        {
                            Target = new EntityReference("sharepointdocumentlocation", docListLocationId),
                        };

                        RetrieveAbsoluteAndSiteCollectionUrlResponse sharePointRes = new RetrieveAbsoluteAndSiteCollectionUrlResponse();

                        try
                        {
                            sharePointRes = (RetrieveAbsoluteAndSiteCollectionUrlResponse)Dynamics._orgServ.Execute(sharePointReq);
                        }
                        catch (Exception exRetResp)
                        {
                            Logger.WriteLog(Debug: true, "SharePoint Upload RPC", "Die absolute URL konnte nicht abgefragt werden: " + exRetResp.Message);
                            Logger._lastError = exRetResp.Message;
                            return;
                        }

                        sharepointServerUrl = sharePointRes.AbsoluteUrl + "/";
                        siteCollectionUrl = sharePointRes.SiteCollectionUrl + "/";
                        // With AbsoluteUrl S + "/Docs/Rec1" and SiteCollectionUrl S, relativeUrl
                        // becomes "/Docs/Rec1". sharepointFolderPath becomes "Docs/Rec1/" because
                        // both of its inputs had a slash appended first. Replace removes every
                        // occurrence of the text, not just a leading one.
                        relativeUrl = sharePointRes.AbsoluteUrl.Replace(sharePointRes.SiteCollectionUrl, String.Empty);
                        sharepointFolderPath = sharepointServerUrl.Replace(siteCollectionUrl, "");
                        sharepointServerUrl = String.Empty;
                    }
                    else {
                        // Both a German and an English text are passed. Without a document
                        // location for the record there is no target folder, so the method stops.
                        Logger.SetLastError(
                            "Der Pfad für diesen Datensatz existiert nicht innerhalb Ihrer Sharepoint-Integration. Legen Sie diesen bitte über CRM an und versuchen Sie es erneut!",
                            "The path for this record doesn't exist within the SahrePoint registration. Please create the needed document location with the CRM and try this process again!");

                        Logger.WriteLog(true, "SharePoint Upload RPC", Logger._lastError);
                        return;
                    }


                    Logger.WriteLog(Debug: false, "SharePoint Upload RPC", "Server URL + Site Collection variables erstellt");
                    Logger.WriteLog(Debug: false, "SharePoint Upload RPC", "ServerUrl: " + sharepointServerUrl + "\r\nSiteCollection: " + siteCollectionUrl + "\r\nFolderPath: " + sharepointFolderPath);
                }
            catch (Exception exc)
            {
                Logger.WriteLog(true, "SharePoint Upload RPC", exc.Message);
                Logger._lastError = exc.Message;
                return;
            }

            Logger.WriteLog(Debug: false, "SharePoint Object Upload", "Relative URL für SharePoint-Ordner wird erstellt");

            // PdfUpload selects the files. The source document is sent unless the value is
            // OnlyPdf, and the PDF unless it is NoPdf or OnlyWordDoc, so any other value sends
            // both, document first. Both calls use the same site collection and folder, and since
            // SharePointOnlineUpload catches its own exceptions, a failed first upload does not
            // prevent the second.
            if (UploadExtensibility._myProps.PdfUpload != PdfType.OnlyPdf)
            {
                SharePointOnlineUpload(siteCollectionUrl, relativeUrl, documentFullName);
            }
            if (UploadExtensibility._myProps.PdfUpload != PdfType.NoPdf && UploadExtensibility._myProps.PdfUpload != PdfType.OnlyWordDoc)
            {
                SharePointOnlineUpload(siteCollectionUrl, relativeUrl, UploadExtensibility._pdfPath);
            }
            
            return; // ende von SharePointStandardUpload
        }

        /// <summary>
        /// Opens a context for siteColl through Helper.ReturnContext and verifies that relativeUrl
        /// exists below the web. Writes docFullName there under a name built from
        /// _myProps.FileName, overwriting any file with that name. Files of up to 2 MB go in one
        /// Files.Add call; larger ones go in slices through StartUpload, ContinueUpload and
        /// FinishUpload. Errors are logged and end the method without throwing.
        /// </summary>
        private static void SharePointOnlineUpload(string siteColl, string relativeUrl, string docFullName)
        {
            Logger.WriteLog(
                Debug: false,
                "SharePointOnlineUpload",
                "SharepointUrl: " + siteColl + " - Filepath: " + docFullName + " - Listname: " + relativeUrl
                );
             // Block size in MB. It is turned into bytes only after the folder check: 2 * 1024 *
             // 1024 = 2097152.
             int blockSize = 2; // MB;
             //Choose your block size
             long fileSize;
             var fileName = Path.GetFileName(docFullName);

             // The stored name comes from _myProps.FileName, not from the path. A path ending in
             // "pdf" in any case gets ".pdf"; any other path gets Logger._docFormat as its
             // extension, so FileName "Offer" with format "docx" gives "Offer.docx".
             if (docFullName.ToLower().EndsWith("pdf"))
                fileName = UploadExtensibility._myProps.FileName + ".pdf";
             else
                 fileName = UploadExtensibility._myProps.FileName + "." + Logger._docFormat;

            #region Versuch der Verbindung
            try
            {
                Logger.WriteLog(false, "SharePointOnlineUpload", "vor using");
                // The async helper runs on a thread-pool task, and .Result blocks until the
                // context is ready. An exception there arrives wrapped in an AggregateException,
                // which the outer catch unwraps one level.
                using (ClientContext con = Task.Run(async () => { return await Helper.ReturnContext(siteColl); }).Result)
                {
                    Logger.WriteLog(false, "SharePointOnlineUpload", "in using");
                    Microsoft.SharePoint.Client.Web web = con.Web;
                    Logger.WriteLog(false, "SharePointOnlineUpload", "nach spWeb");
                    User spUser = web.CurrentUser;
                    Logger.WriteLog(false, "SharePointOnlineUpload", "nach spWeb.CurrentUser");

                    // To load some additional properties.
                    con.Load(web);
                    con.Load(spUser);
                    // One ExecuteQuery fetches the web and the current user together.
                    // ServerRelativeUrl can be read only after this call.
                    con.ExecuteQuery();

                    // A root web has ServerRelativeUrl "/", which is dropped so that "/" +
                    // "/Docs/Rec1" does not become "//Docs/Rec1". A subsite "/sites/a" yields
                    // "/sites/a/Docs/Rec1".
                    string webServerRelativeUrl = web.ServerRelativeUrl.Length > 1 ? web.ServerRelativeUrl : string.Empty;
                    var targetFolder = con.Web.GetFolderByServerRelativeUrl(webServerRelativeUrl + relativeUrl);
                    try{
                        Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "Existenz von Ordner " + webServerRelativeUrl + relativeUrl + " prüfen");
                        // Loading the folder forces a round trip that fails if the folder does not
                        // exist, so a missing folder is reported before any file is written.
                        con.Load(targetFolder);
                        con.ExecuteQuery();
                        Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "Ordner existiert");
                    }
                    catch (ServerException exSpUpFoNotFound) {
                        // A missing folder arrives as a ServerException whose ServerErrorTypeName
                        // is "System.IO.FileNotFoundException" and gets its own message. Other
                        // server errors keep their original message.
                        if (exSpUpFoNotFound.ServerErrorTypeName == typeof(FileNotFoundException).ToString())
                        {
                            Logger.SetLastError("Für den Datensatz muss ein Verzeichnis im SharePoint angelegt werden: " + exSpUpFoNotFound.Message,
                                                "This recoard needs a folder within SharePoint: " + exSpUpFoNotFound.Message);

                            Logger.WriteLog(Debug: true, "SharePointOnlineUpload", Logger._lastError);
                        }
                        else
                        {
                            Logger._lastError = exSpUpFoNotFound.Message;
                            Logger.WriteLog(Debug: true, "SharePointOnlineUpload", Logger._lastError);
                        }
                        return; // Abbruch des gesamten Datei-Uploads bei einem generellen Fehler 
                    }
                    catch (Exception exSpUp)
                    {
                        Logger._lastError = exSpUp.Message;
                        Logger.WriteLog(Debug: true, "SharePointOnlineUpload", Logger._lastError);
                        return; // Abbruch des gesamten Datei-Uploads bei einem generellen Fehler
                    }

                    // One id ties all slices of a sliced upload together. It is passed to
                    // StartUpload, ContinueUpload and FinishUpload.
                    Guid uploadId = Guid.NewGuid();

                    //Calculate block size in bytes
                    blockSize = blockSize * 1024 * 1024;
                    
                    // The size is read once here. The slice loop compares its running byte count
                    // against it to recognize the last slice.
                    fileSize = new FileInfo(docFullName).Length;
                    Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "Upload Size: " + fileSize.ToString());

                    //If file size is small use tradional upload
                    if (fileSize <= blockSize)
                    {
                        // Files of at most 2097152 bytes are sent in one request.
                        // FileShare.ReadWrite lets the file be opened even while another process
                        // holds it open for writing.
                        try
                        {
                            using (FileStream fs = new FileStream(docFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "FileStream geöffnet");
                                FileCreationInformation flciNewFile = new FileCreationInformation();
                                flciNewFile.ContentStream = fs;
                                flciNewFile.Url = fileName;
                                // Overwrite replaces a file of the same name in the target folder
                                // instead of failing.
                                flciNewFile.Overwrite = true;
                                Microsoft.SharePoint.Client.File fi = targetFolder.Files.Add(flciNewFile);

                                con.Load(fi);
                                con.ExecuteQuery();
                            }
                        }
                        catch (Exception exfilestreamUp)
                        {
                            // A failure in this branch is only logged. The method then continues
                            // to the completion log line below.
                            Logger.SetLastError("FileStream öffnen - " + exfilestreamUp.Message, 
                                                     "open filestream - " + exfilestreamUp.Message);

                            Logger.WriteLog(Debug: true, "SharePointOnlineUpload", Logger._lastError);
                        }
                        
                    }
                    else
                    {

                        FileStream fs = null;
                        try
                        {
                            // The stream is opened outside the using so that the finally block can
                            // dispose it even if the BinaryReader cannot be created.
                            fs = System.IO.File.Open(docFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using (BinaryReader br = new BinaryReader(fs))
                            {
                                byte[] buffer = new byte[blockSize];
                                byte[] lastBuffer = null;
                                long fileoffset = 0;
                                long totalBytesRead = 0;
                                int bytesRead;
                                bool first = true;
                                bool last = false;

                                // Traced for a 5 MB file: reads of 2, 2 and 1 MB lead to
                                // StartUpload, then ContinueUpload, and then, because the running
                                // total equals fileSize, FinishUpload with a 1 MB copy. A 4 MB
                                // file ends after two reads, its second slice going straight to
                                // FinishUpload.
                                while ((bytesRead = br.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "Offset: " + fileoffset.ToString() + " - " + DateTime.Now.ToShortTimeString() );
                                    totalBytesRead = totalBytesRead + bytesRead;

                                    // You've reached the end of the file
                                    if (totalBytesRead == fileSize)
                                    {
                                        last = true;
                                        // Copy to a new buffer that has the correct size
                                        lastBuffer = new byte[bytesRead];
                                        // FinishUpload must receive only the bytes actually read,
                                        // so they are copied out of the full-size buffer. Passing
                                        // the buffer itself would add leftover bytes from the
                                        // previous slice.
                                        Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                                    }

                                    if (first)
                                    {
                                        using (MemoryStream contentStream = new MemoryStream())
                                        {
                                            // Add an empty file.
                                            FileCreationInformation fileInfo = new FileCreationInformation();
                                            // The first slice starts by adding an empty file with
                                            // Overwrite, so that StartUpload has a file to attach
                                            // the upload session to.
                                            fileInfo.ContentStream = contentStream;
                                            fileInfo.Url = fileName;
                                            fileInfo.Overwrite = true;

                                            Microsoft.SharePoint.Client.File uploadFile = targetFolder.Files.Add(fileInfo);

                                            // Start upload by uploading the first slice.
                                            using (MemoryStream s = new MemoryStream(buffer))
                                            {
                                                // Call the start upload method on the first slice.
                                                ClientResult<long> bytesUploaded = uploadFile.StartUpload(uploadId, s);
                                                // This ExecuteQuery sends the empty-file creation
                                                // and StartUpload together. The returned value is
                                                // the offset at which the next slice must start.
                                                con.ExecuteQuery();
                                                // fileoffset is the pointer where the next slice will be added.
                                                fileoffset = bytesUploaded.Value;
                                            }

                                            // You can only start the upload once.
                                            first = false;
                                        }
                                    }
                                    else
                                    {
                                        // Get a reference to your file.
                                        Microsoft.SharePoint.Client.Web spWeb = con.Web;


                                        // Later slices look the file up again by the folder's
                                        // server-relative URL, "/" (AltDirectorySeparatorChar on
                                        // Windows) and fileName. The folder's URL is readable
                                        // because the folder was loaded earlier.
                                        Microsoft.SharePoint.Client.File uploadFile = spWeb.GetFileByServerRelativeUrl(
                                           ( targetFolder.ServerRelativeUrl ) 
                                        +  (Path.AltDirectorySeparatorChar) 
                                        +  fileName);
                                        
                                        if (last)
                                        {
                                            // Is this the last slice of data?
                                            using (MemoryStream s = new MemoryStream(lastBuffer))
                                            {
                                                // End sliced upload by calling FinishUpload.
                                                uploadFile = uploadFile.FinishUpload(uploadId, fileoffset, s);
                                                // FinishUpload commits the session at fileoffset
                                                // with the final bytes. The break then leaves the
                                                // read loop.
                                                con.ExecuteQuery();


                                                // Return the file object for the uploaded file.
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            
                                            // Middle slices send the whole buffer. The value
                                            // returned by ContinueUpload becomes the offset for
                                            // the next slice.
                                            using (MemoryStream s = new MemoryStream(buffer))
                                            {
                                                // Continue sliced upload.
                                                ClientResult<long> bytesUploaded = uploadFile.ContinueUpload(uploadId, fileoffset, s);
                                                con.ExecuteQuery();
                                                // Update fileoffset for the next slice.
                                                fileoffset = bytesUploaded.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Disposing the reader already closes fs. This call covers failures
                            // that happen before the reader exists.
                            if (fs != null)
                                fs.Dispose();
                        }
                    }
                    
                }
                #endregion
                Logger.WriteLog(Debug: false, "SharePointOnlineUpload", "Dateiupload abgeschlossen");
            }
            catch (Exception exOuterEx)
            {
                // The logged message and type name are those of the inner exception when there is
                // one.
                if (exOuterEx.InnerException != null) exOuterEx = exOuterEx.InnerException;
                Logger._lastError = exOuterEx.Message + " - Type: " + exOuterEx.GetType().Name;
                Logger.WriteLog(Debug: true, "SharePointOnlineUpload", Logger._lastError);
            }
        }
    }
}
