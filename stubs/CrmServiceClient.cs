// Stand-in for Dynamics CRM behind Microsoft.Xrm.Tooling.Connector.CrmServiceClient, which no
// registry serves; the organisation is not rebuilt. It implements the real IOrganizationService over
// the folder STUB_DATA/crm/<host of Url=>/: one plain XML file a record, <entity>/<id>.xml, one
// element an attribute with its type. RetrieveMultiple evaluates only the eq conditions of the
// fetch's own entity: link-entities are not evaluated. attributes.txt (table.column=AttributeTypeCode)
// answers RetrieveAttributeRequest; file blocks are kept per continuation token and written at
// commit as <entity>/<id>.<column>/<FileName>, beside a fileattachment record.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
	public class CrmServiceClient : IOrganizationService
	{
		private class FileUpload
		{
			internal EntityReference Target;
			internal string Column;
			internal readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
		}

		private class AttributeOfType : AttributeMetadata
		{
			internal AttributeOfType(AttributeTypeCode type) : base(type)
			{
			}
		}

		private static readonly Dictionary<string, FileUpload> Uploads = new Dictionary<string, FileUpload>();
		private readonly string _folder;

		public CrmServiceClient(string crmConnectionString)
		{
			string url = crmConnectionString.Split(';')
			                                .Select(part => part.Split(new[] { '=' }, 2))
			                                .First(pair => pair[0].Trim().Equals("Url", StringComparison.OrdinalIgnoreCase))[1];
			_folder = Stubs.StubData.Folder("crm", new Uri(url.Trim()).Host);
		}

		/// <summary>
		/// IsReady here only tells whether the data folder for the host exists; the real client
		/// reports whether it connected to the organisation, and no credentials in the connection
		/// string are checked.
		/// </summary>
		public bool IsReady => Directory.Exists(_folder);

		public Guid Create(Entity entity)
		{
			Guid id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
			var record = new XElement(entity.LogicalName, new XAttribute("id", id));
			foreach (var attribute in entity.Attributes.Where(a => a.Value != null))
			{
				var element = new XElement(attribute.Key, new XAttribute("type", attribute.Value.GetType().Name), Text(attribute.Value));
				if (attribute.Value is EntityReference reference)
					element.Add(new XAttribute("entity", reference.LogicalName));
				record.Add(element);
			}
			Directory.CreateDirectory(Path.Combine(_folder, entity.LogicalName));
			record.Save(RecordPath(entity.LogicalName, id));
			return id;
		}

		/// <summary>
		/// columnSet is ignored here and every stored attribute comes back, whereas the real
		/// service returns only the requested columns.
		/// </summary>
		public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
		{
			string path = RecordPath(entityName, id);
			if (!File.Exists(path))
				throw Fault(entityName + " With Id = " + id + " Does Not Exist");
			var entity = new Entity(entityName, id);
			foreach (var element in XElement.Load(path).Elements())
				entity[element.Name.LocalName] = Value(element);
			entity[entityName + "id"] = id;
			return entity;
		}

		public EntityCollection RetrieveMultiple(QueryBase query)
		{
			// Only a FetchExpression works here; a QueryExpression or QueryByAttribute, which the
			// real service accepts, fails this cast with an InvalidCastException.
			var fetch = XElement.Parse(((FetchExpression)query).Query).Element("entity");
			string entityName = (string)fetch.Attribute("name");
			var conditions = fetch.Elements("filter").Descendants("condition")
			                      .Where(c => (string)c.Attribute("operator") == "eq").ToList();
			var result = new EntityCollection { EntityName = entityName };
			string folder = Path.Combine(_folder, entityName);
			if (!Directory.Exists(folder))
				return result;
			foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
			{
				Entity entity = Retrieve(entityName, Guid.Parse(Path.GetFileNameWithoutExtension(file)), null);
				if (conditions.All(c => entity.Attributes.TryGetValue((string)c.Attribute("attribute"), out object value) &&
				                        string.Equals(Text(value), (string)c.Attribute("value"), StringComparison.OrdinalIgnoreCase)))
					result.Entities.Add(entity);
			}
			return result;
		}

		public OrganizationResponse Execute(OrganizationRequest request)
		{
			switch (request)
			{
				case RetrieveAttributeRequest attributeRequest:
					return RetrieveAttribute(attributeRequest);
				case RetrieveAbsoluteAndSiteCollectionUrlRequest urlRequest:
					return RetrieveAbsoluteAndSiteCollectionUrl(urlRequest.Target);
				case InitializeFileBlocksUploadRequest initialize:
					Retrieve(initialize.Target.LogicalName, initialize.Target.Id, null);
					string token = Guid.NewGuid().ToString();
					Uploads[token] = new FileUpload { Target = initialize.Target, Column = initialize.FileAttributeName };
					var initialized = new InitializeFileBlocksUploadResponse();
					initialized.Results["FileContinuationToken"] = token;
					return initialized;
				case UploadBlockRequest block:
					Upload(block.FileContinuationToken).Blocks[block.BlockId] = block.BlockData;
					return new UploadBlockResponse();
				case CommitFileBlocksUploadRequest commit:
					return Commit(commit);
				// Any other request throws NotSupportedException here, while the real client sends
				// every request on to the organisation.
				default:
					throw new NotSupportedException(request.RequestName);
			}
		}

		/// <summary>
		/// Update, Delete, Associate and Disassociate always throw NotSupportedException in this
		/// stub; the real client carries them out on the organisation.
		/// </summary>
		public void Update(Entity entity) => throw new NotSupportedException();

		public void Delete(string entityName, Guid id) => throw new NotSupportedException();

		public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
			throw new NotSupportedException();

		public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
			throw new NotSupportedException();

		private OrganizationResponse RetrieveAttribute(RetrieveAttributeRequest request)
		{
			string key = request.EntityLogicalName + "." + request.LogicalName + "=";
			string line = File.ReadAllLines(Path.Combine(_folder, "attributes.txt")).FirstOrDefault(l => l.StartsWith(key));
			if (line == null)
				throw Fault("Could not find attribute " + request.LogicalName + " of " + request.EntityLogicalName);
			var response = new RetrieveAttributeResponse();
			response.Results["AttributeMetadata"] =
				new AttributeOfType((AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), line.Substring(key.Length).Trim()));
			return response;
		}

		private OrganizationResponse RetrieveAbsoluteAndSiteCollectionUrl(EntityReference location)
		{
			var relativeUrls = new List<string>();
			Entity record = Retrieve(location.LogicalName, location.Id, null);
			while (record.LogicalName != "sharepointsite")
			{
				relativeUrls.Insert(0, (string)record["relativeurl"]);
				var parent = (EntityReference)record["parentsiteorlocation"];
				record = Retrieve(parent.LogicalName, parent.Id, null);
			}
			string siteUrl = ((string)record["absoluteurl"]).TrimEnd('/');
			var response = new RetrieveAbsoluteAndSiteCollectionUrlResponse();
			response.Results["AbsoluteUrl"] = siteUrl + "/" + string.Join("/", relativeUrls);
			response.Results["SiteCollectionUrl"] = siteUrl;
			return response;
		}

		private OrganizationResponse Commit(CommitFileBlocksUploadRequest commit)
		{
			FileUpload upload = Upload(commit.FileContinuationToken);
			string folder = Path.Combine(_folder, upload.Target.LogicalName, upload.Target.Id + "." + upload.Column);
			Directory.CreateDirectory(folder);
			long size = 0;
			using (var file = new FileStream(Path.Combine(folder, commit.FileName), FileMode.Create))
			{
				foreach (string blockId in commit.BlockList)
				{
					if (!upload.Blocks.TryGetValue(blockId, out byte[] data))
						throw Fault("Block " + blockId + " was not uploaded");
					file.Write(data, 0, data.Length);
					size += data.Length;
				}
			}
			Uploads.Remove(commit.FileContinuationToken);

			var attachment = new Entity("fileattachment");
			attachment["filename"] = commit.FileName;
			attachment["mimetype"] = commit.MimeType;
			attachment["filesizeinbytes"] = size;
			attachment["objectid"] = upload.Target;
			attachment["regardingfieldname"] = upload.Column;
			var response = new CommitFileBlocksUploadResponse();
			response.Results["FileId"] = Create(attachment);
			response.Results["FileSizeInBytes"] = size;
			return response;
		}

		private static FileUpload Upload(string token)
		{
			if (token == null || !Uploads.TryGetValue(token, out FileUpload upload))
				throw Fault("Unknown file continuation token");
			return upload;
		}

		private string RecordPath(string entityName, Guid id) => Path.Combine(_folder, entityName, id + ".xml");

		private static FaultException<OrganizationServiceFault> Fault(string message) =>
			new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));

		private static string Text(object value)
		{
			switch (value)
			{
				case EntityReference reference: return reference.Id.ToString();
				case Money money: return money.Value.ToString(CultureInfo.InvariantCulture);
				case OptionSetValue option: return option.Value.ToString(CultureInfo.InvariantCulture);
				case DateTime date: return date.ToString("o", CultureInfo.InvariantCulture);
				default: return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		private static object Value(XElement element)
		{
			string text = element.Value;
			switch ((string)element.Attribute("type"))
			{
				case "EntityReference": return new EntityReference((string)element.Attribute("entity"), Guid.Parse(text));
				case "Money": return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
				case "OptionSetValue": return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
				case "DateTime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				case "Boolean": return bool.Parse(text);
				case "Guid": return Guid.Parse(text);
				case "Int32": return int.Parse(text, CultureInfo.InvariantCulture);
				case "Int64": return long.Parse(text, CultureInfo.InvariantCulture);
				case "Decimal": return decimal.Parse(text, CultureInfo.InvariantCulture);
				case "Double": return double.Parse(text, CultureInfo.InvariantCulture);
				default: return text;
			}
		}
	}
}
