/*
 * Stores the current document in the Dynamics CRM organization service. GetService builds an OAuth
 * CrmServiceClient from the document's URL and keeps it in the shared static _orgServ, which every
 * other static method here calls, so it must succeed first. CreateLetter and CreateEmail create
 * activity records regarding the target record, CreateAnnotation attaches a file to that record,
 * and UploadCustomTable streams a file into a file column in blocks. These take type, id and file
 * name from UploadExtensibility._myProps and report to Logger. ParseValue turns text into a typed
 * attribute value using the column's metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using ExecuteMultipleRequest = Microsoft.Xrm.Sdk.Messages.ExecuteMultipleRequest;

namespace Uploadbutton
{
	class Dynamics
	{
		private static bool _refreshToken;
		/// <summary>
		/// Set by the constructor; the static methods read UploadExtensibility._myProps instead of
		/// this field.
		/// </summary>
		internal DocumentProps _myProps;
		/// <summary>
		/// Assigned only by GetService, and only after the client reports ready; a failed
		/// GetService leaves any earlier value in place.
		/// </summary>
		internal static IOrganizationService _orgServ;
		private bool _vaultCredSave;
		private bool _vaultToken;
		#region statische Funktionen

		/// <summary>
		/// Creates a letter activity regarding the target record and returns its id. The subject is
		/// the file name, " vom " and the local current time. Without an EntityId nothing is
		/// created, an error entry sets Logger._errorFound, and Guid.Empty is returned.
		/// </summary>
		internal static Guid CreateLetter()
        {
            var letter = new Entity("letter");

            letter["subject"] = UploadExtensibility._myProps.FileName + " vom " + DateTime.Now;

            if (!string.IsNullOrEmpty(UploadExtensibility._myProps.EntityId))
            {
                // new Guid throws FormatException when EntityId is not a GUID string, and TypeName
                // must be the target entity's logical name for the reference to resolve.
                letter["regardingobjectid"] = new EntityReference(UploadExtensibility._myProps.TypeName,
                                                                  new Guid(UploadExtensibility._myProps.EntityId));
                letter["directioncode"] = true;
                letter["actualstart"] = DateTime.Now;

                Logger.WriteLog(false, "Create Letter", "AnnotationObject" + "\nSubject: " + letter["subject"] +
                                      "\nRegardingobjectid: " + letter["regardingobjectid"] +
                                      "\nDirectioncode: " + letter["directioncode"] +
                                      "\nActualstart: " + letter["actualstart"]);
                return _orgServ.Create(letter);
            }

            Logger.WriteLog(true, "Create Letter", "EntityId ist leer");
            return Guid.Empty;
        }

        /// <summary>
        /// Reads the whole file at fullName into memory and creates one base64-encoded attachment
        /// record on the target record. A target of type email gets an activitymimeattachment;
        /// every other type gets an annotation (note).
        /// </summary>
        internal static void CreateAnnotation(string fullName)
        {
            var info = new FileInfo(fullName);
            long length = info.Length;
            var fileContents = new byte[length];

            // FileShare.ReadWrite lets the file be read while another handle still has it open for
            // writing.
            using (var fs = info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Logger.WriteLog(false, "Create Annotation", "Dokumentengröße(Byte): " + length);
                fs.Read(fileContents, 0, (int)length);
                fs.Close();

                Logger.WriteLog(false, "Create Annotation", "Dokumentengröße: " + length);
            }

            var split = fullName.Split('.');
            // The extension test is case-sensitive, so only a lowercase pdf ending counts as PDF.
            // Any other ending is named with Logger._docFormat and sent as application/msword.
            bool savedAsPdf = split[split.Length - 1] == "pdf";

			Entity annotation =
                        UploadExtensibility._myProps.TypeName == "email" ? new Entity("activitymimeattachment") : new Entity("annotation");
            annotation["filename"] = savedAsPdf ? UploadExtensibility._myProps.FileName + ".pdf" : UploadExtensibility._myProps.FileName + "." + Logger._docFormat;
            annotation["mimetype"] = savedAsPdf ? "application/pdf" : "application/msword";
            // An _lcid of 1031 picks the German subject suffix; any other value picks the English
            // one.
            string additionString = Logger._lcid == 1031 ? UploadExtensibility._resManager.GetString("AnnotationAdditionDE"): UploadExtensibility._resManager.GetString("AnnotationAdditionEN");
            annotation["subject"] = UploadExtensibility._myProps.FileName +
                                    " (" + additionString + ")";

            // Email attachments carry their content in body, notes in documentbody, matching the
            // entity chosen above.
            if (UploadExtensibility._myProps.TypeName == "email")
            {
                annotation["body"] = Convert.ToBase64String(fileContents);
            }
            else
            {
                annotation["documentbody"] = Convert.ToBase64String(fileContents);
            }

            annotation["objecttypecode"] = UploadExtensibility._myProps.TypeName;

            // When EntityId is empty the file has already been read but no record is created; only
            // an error entry is logged.
            if (!string.IsNullOrEmpty(UploadExtensibility._myProps.EntityId))
            {
                annotation["objectid"] = new EntityReference(UploadExtensibility._myProps.TypeName,
                                                             new Guid(UploadExtensibility._myProps.EntityId));

                Logger.WriteLog(false, "Create Annotation", "AnnotationObject" + "\nFilename: " + annotation["filename"] +
                                      "\nMimetype: " + annotation["mimetype"] +
                                      "\nSubject: " + annotation["subject"] +
                                      "\nObjekttypecode: " + annotation["objecttypecode"] +
                                      "\nObjektId: " + annotation["objectid"]);


                Guid annoId = _orgServ.Create(annotation);

                Logger.WriteLog(false, "Create Annotation", "Id der Notiz: " + annoId);
            }
            else
            {
                Logger.WriteLog(true, "Create Annotation", "EntityId ist leer");
            }

        }

        /// <summary>
        /// Same steps as CreateLetter, but it creates an email activity. It returns Guid.Empty and
        /// logs an error when EntityId is empty.
        /// </summary>
        internal static Guid CreateEmail()
        {
            var email = new Entity("email");
            
            email["subject"] = UploadExtensibility._myProps.FileName + " vom " + DateTime.Now;

            if (!string.IsNullOrEmpty(UploadExtensibility._myProps.EntityId))
            {
                email["regardingobjectid"] = new EntityReference(UploadExtensibility._myProps.TypeName,
                                                                  new Guid(UploadExtensibility._myProps.EntityId));
                email["directioncode"] = true;
                email["actualstart"] = DateTime.Now;

                Logger.WriteLog(false, "Create Email", "AnnotationObject" + "\nSubject: " + email["subject"] +
                                      "\nRegardingobjectid: " + email["regardingobjectid"] +
                                      "\nDirectioncode: " + email["directioncode"] +
                                      "\nActualstart: " + email["actualstart"]);
                return _orgServ.Create(email);
            }

            Logger.WriteLog(true, "Create Letter", "EntityId ist leer");
            return Guid.Empty;
        }

        /// <summary>
        /// Fetches the column's metadata through _orgServ, then parses valueText according to its
        /// attribute type. A value that fails to parse for a known type yields null rather than an
        /// exception. A null or unsupported attribute type throws ArgumentOutOfRangeException.
        /// </summary>
        internal static object ParseValue(string tableName, string columnName, string valueText)
        {
            // Retrieve attribute metadata
            var attributeRequest =
                new RetrieveAttributeRequest {
                    EntityLogicalName = tableName,
                    LogicalName       = columnName,
                    RetrieveAsIfPublished = false
                };
            var attributeResponse =
                (RetrieveAttributeResponse) _orgServ.Execute(attributeRequest);

            object value = null;
            var   at     = attributeResponse.AttributeMetadata.AttributeType;
            if (at == null)
                throw new ArgumentOutOfRangeException();
            switch ((AttributeTypeCode) at)
            {
                case AttributeTypeCode.Boolean:
                    if (bool.TryParse(valueText, out bool outBool))
                        value = outBool;
                    break;

                case AttributeTypeCode.DateTime:
                    // AssumeUniversal makes text without an offset count as UTC, and the invariant
                    // culture fixes the date format regardless of the user's locale.
                    if (DateTime.TryParse(valueText, CultureInfo.InvariantCulture,
                                          DateTimeStyles.AssumeUniversal, out DateTime outDate))
                        value = outDate;
                    break;

                case AttributeTypeCode.Decimal:
                    // NumberStyles.Any with the invariant culture accepts a thousands separator
                    // and a dot decimal, so "1,234.5" parses as 1234.5.
                    if (decimal.TryParse(valueText, NumberStyles.Any,
                                         CultureInfo.InvariantCulture, out decimal outDecimal))
                        value = outDecimal;
                    break;

                case AttributeTypeCode.Double:
                    if (double.TryParse(valueText, NumberStyles.Any,
                                        CultureInfo.InvariantCulture, out double outDouble))
                        value = outDouble;
                    break;

                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Owner:
                    // Lookup text must have the form logicalname[guid]: group 1 takes everything
                    // before the bracket and group 2 the bracket's contents. For example,
                    // account[<guid>] becomes an EntityReference to account; a bad GUID leaves the
                    // value null.
                    var r = new Regex(@"^([^[]*)\[([^]]*)\]$");

                    Match m = r.Match(valueText);

                    if (m.Success)
                    {
                        string entityLogicalName = m.Groups[1].Value;
                        if (Guid.TryParse(m.Groups[2].Value, out Guid lookupValue))
                            value = new EntityReference(entityLogicalName, lookupValue);
                    }

                    break;

                case AttributeTypeCode.Money:
                    if (decimal.TryParse(valueText, NumberStyles.Any,
                                         CultureInfo.InvariantCulture, out decimal outMoney))
                        value = new Money(outMoney);
                    break;

                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                case AttributeTypeCode.Picklist:
                    // State, status and option-set columns take the numeric option value, so
                    // "100000001" becomes OptionSetValue(100000001).
                    if (int.TryParse(valueText, NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out int outInt))
                        value = new OptionSetValue(outInt);
                    break;

                case AttributeTypeCode.String:
                case AttributeTypeCode.Memo:
                case AttributeTypeCode.EntityName:
                    value = valueText;
                    break;

                case AttributeTypeCode.Uniqueidentifier:
                    if (Guid.TryParse(valueText, out Guid outguid))
                        value = outguid;
                    break;

                case AttributeTypeCode.BigInt:
                    if (long.TryParse(valueText, NumberStyles.Any,
                                      CultureInfo.InvariantCulture, out long outLong))
                        value = outLong;
                    break;

                case AttributeTypeCode.Integer:
                    if (int.TryParse(valueText, NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out int outInteger))
                        value = outInteger;
                    break;

                // Any other type code is reached here, for example a file or image column.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return value;
        }

		/// <summary>
		/// Writes a file into a file column of an existing record in three service calls.
		/// InitializeFileBlocksUploadRequest returns a continuation token, each block is sent with
		/// that token, and CommitFileBlocksUploadRequest finishes the upload. The commit passes the
		/// block ids in upload order, the same file name, and the PDF or Word MIME type.
		/// </summary>
		internal static void UploadCustomTable(string filePath, EntityReference documentRecordReference, string fileColumnName)
        {
            var info = new FileInfo(filePath);
            long length = info.Length;
            var fileContents = new byte[length];

            using (var fs = info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Logger.WriteLog(false, "Upload CustomTable", "Dokumentengröße(Byte): " + length);
                fs.Read(fileContents, 0, (int)length);
                fs.Close();

                Logger.WriteLog(false, "Upload CustomTable", "Dokumentengröße: " + length);
            }

            var split = filePath.Split('.');
            // The stored name is the document's FileName plus .pdf or Logger._docFormat. The
            // source file's own name is not used.
            string fileName = split[split.Length - 1] == "pdf" ? UploadExtensibility._myProps.FileName + ".pdf" : UploadExtensibility._myProps.FileName + "." + Logger._docFormat;
            // Initialize the file block upload request
            var initializeFileBlocksUploadRequest =
                new InitializeFileBlocksUploadRequest
                {
                    Target            = documentRecordReference,
                    FileAttributeName = fileColumnName,
                    FileName          = fileName
                };

            // Execute the request.
            var initializeFileBlocksUploadResponse =
                (InitializeFileBlocksUploadResponse)_orgServ.Execute(initializeFileBlocksUploadRequest);

            // ------------------------------ Upload the file blocks.

            var blockIds = new List<string>();
            // Position is the byte offset of the next block and also the source of that block's
            // id.
            int position = 0;

            while (position < length)
            {
                // Blocks are 4,194,304 bytes (4 MiB). A 10,000,000-byte file gives offsets 0,
                // 4194304 and 8388608, so it is sent as three blocks, the last of 1,611,392 bytes.
                // An empty file sends no blocks at all.
                var buffer = fileContents.Skip(position).Take(4194304).ToArray();

                // The id is the base64 of the offset's four bytes. Every id is therefore eight
                // characters long and unique within this upload.
                var id = Convert.ToBase64String(BitConverter.GetBytes(position));
                blockIds.Add(id);
                position = position + 4194304;

                // Create UploadBlockRequest
                // and set the property values
                var uploadBlockRequest = new UploadBlockRequest
                {
                    FileContinuationToken = initializeFileBlocksUploadResponse.FileContinuationToken,
                    BlockData             = buffer,
                    BlockId = id
                  
                };
				// Blocks go out one after another on the same continuation token, so their order
				// matches blockIds.
				_orgServ.Execute(uploadBlockRequest);

            }

            // ------------------------------ Commit the blocks

            // Create CommitFileBlocksUploadRequest
            // and set the property values
            var commitFileBlocksUploadRequest = new CommitFileBlocksUploadRequest
            {
                FileContinuationToken = initializeFileBlocksUploadResponse.FileContinuationToken,
                BlockList             = blockIds.ToArray(),
                FileName              = fileName,
                MimeType              = split[split.Length - 1] == "pdf" ? "application/pdf" : "application/msword"
            };

            // Execute CommitFileBlocksUploadRequest.
            _orgServ.Execute(commitFileBlocksUploadRequest);

        }

        #endregion

		internal Dynamics(DocumentProps props)
        {
            _myProps = props;
        }

        /// <summary>
        /// Connects with OAuth to the organization at the host of WordUrl, using the SharePoint
        /// user name, a token cache file and automatic login prompting. On any failure it logs an
        /// info entry, which does not set Logger._errorFound, and returns null, so callers must
        /// check the result.
        /// </summary>
        internal static IOrganizationService GetService()
        {
            try {
			    // Forces TLS 1.2 for every connection made by this process.
			    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			    
			    Uri wurl = new Uri(UploadExtensibility._myProps.WordUrl);
			    string baseUrl = wurl.GetLeftPart(System.UriPartial.Authority);
			    var conserv = new CrmServiceClient($@"AuthType=OAuth;Url={baseUrl};Username={SharePoint._spUserName};" +
			                                       @"Integrated Security=true;" +
			                                       @"AppId=<your-app-id>;" +
			                                       @"RedirectUri=app://58145B91-0C36-4500-8554-080854F2AC97;" +
			                                       $@"TokenCacheStorePath={UploadExtensibility._dynamicsCache};" +
			                                       @"LoginPrompt=Auto");
			    // The client does not throw when the connection fails; IsReady is the check, and
			    // the thrown exception sends control to the catch.
			    if (!conserv.IsReady)
			    {
				    throw new Exception("CRM Service konnte nicht initialisiert werden!");
			    }
			    _orgServ = conserv;
			    return _orgServ;
			   	
            } catch(Exception ex) {
                Logger.WriteLog(false, "GetService", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds a service proxy through reflection. For non-Active-Directory authentication it
        /// first authenticates and calls the TProxy constructor that takes a SecurityTokenResponse;
        /// otherwise it calls the one that takes ClientCredentials. TProxy must declare the
        /// matching constructor, or GetConstructor returns null and Invoke throws.
        /// </summary>
        private TProxy GetProxy<TService, TProxy>(IServiceManagement<TService> serviceManagement, AuthenticationCredentials authCredentials) 
                        where TService : class 
                        where TProxy : ServiceProxy<TService>
        {
            Type classType = typeof(TProxy);
            if (serviceManagement.AuthenticationType != AuthenticationProviderType.ActiveDirectory)
            {
                AuthenticationCredentials tokenCredentials = serviceManagement.Authenticate(authCredentials);
                return (TProxy)classType.GetConstructor(new Type[] { typeof(IServiceManagement<TService>), typeof(SecurityTokenResponse) }).Invoke(new object[] { serviceManagement, tokenCredentials.SecurityTokenResponse });

            }

            return (TProxy)classType.GetConstructor(new Type[] { typeof(IServiceManagement<TService>), typeof(ClientCredentials) }).Invoke(new object[] { serviceManagement, authCredentials.ClientCredentials });
        }
    }
}
