/*
 * Runs the Upload button end to end against CRM and SharePoint data kept as files under a
 * temporary STUB_DATA folder. Upload writes a minimal .docx zip with a body part and custom
 * properties that name the account and the upload options, then calls OnUpload with a window
 * holding that document, as Word does. Records lands as crm/<host>/<entity>/<id>.xml and
 * SharePoint files under sharepoint/<host>/<path>, and the tests read both back. Logger's static
 * _errorFound and _lastError report whether the run failed and why, so each test checks them after
 * Upload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace Uploadbutton.Tests
{
	/// <summary>
	/// Uploads a .docx that the test writes through OnUpload, as Word calls it, into a CRM organisation
	/// in a temporary STUB_DATA folder.
	/// </summary>
	public class UploadTests : IDisposable
	{
		private const string AccountId = "3f2b8c1e-5a47-4d2e-9b61-0c7a1d9e4f58";
		/// <summary>
		/// These are the namespaces for the WordprocessingML body, the custom-properties part, and
		/// the vt:lpwstr string value of each property.
		/// </summary>
		private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
		private static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
		private static readonly XNamespace Vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
		private readonly string _root = Path.Combine(Path.GetTempPath(), "Uploadbutton.Tests", Guid.NewGuid().ToString());
		private readonly string _org;
		// A part of the .docx that makes it as large as a test needs, stored as it is.
		private byte[] _attachment;

		public UploadTests()
		{
			// The organisation folder matches the host in WordUrl, crm.example.com.
			_org = Path.Combine(_root, "data", "crm", "crm.example.com");
			Directory.CreateDirectory(_org);
			Environment.SetEnvironmentVariable("STUB_DATA", Path.Combine(_root, "data"));
			// The thread's UI culture is fixed to en-US, the culture under which the English
			// message fragments asserted below are expected.
			Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("STUB_DATA", null);
			Directory.Delete(_root, true);
		}

		/// <summary>Writes the document with the sample account's properties, changed as given, and presses Upload.</summary>
		private string Upload(params (string Name, string Value)[] changes)
		{
			// The defaults name the sample account by WordUrl, TypeName and EntityId; each change
			// then overwrites or adds a key, and an empty value stays as an empty property.
			var props = new Dictionary<string, string>
				            {
					            ["WordUrl"]   = "https://crm.example.com/main.aspx?etn=account&id=" + AccountId,
					            ["OrgName"]   = "crm",
					            ["TypeName"]  = "account",
					            ["EntityId"]  = AccountId,
					            ["ClientId"]  = "9c1d4e2a-6b3f-4a58-8e07-2d5f1b7c3a94",
					            ["FileName"]  = "Angebot",
					            ["UploadAs"]  = "Annotation",
					            ["PdfUpload"] = "OnlyWordDoc"
				            };
			foreach (var change in changes)
				props[change.Name] = change.Value;
			string path = Path.Combine(_root, "Angebot.docx");
			// ZipFile.Open in Create mode fails on an existing file, and one test uploads twice,
			// so any earlier copy is removed first.
			File.Delete(path);
			using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				Write(zip, "word/document.xml", new XElement(W + "document", new XElement(W + "body",
					new XElement(W + "p", new XElement(W + "r", new XElement(W + "t", "Angebot für Musterfirma"))))));
				Write(zip, "docProps/custom.xml", new XElement(Custom + "Properties", props.Select(p =>
					new XElement(Custom + "property", new XAttribute("name", p.Key), new XElement(Vt + "lpwstr", p.Value)))));
				// Stored without compression, random bytes add their full length, so 5 MB of them
				// makes the .docx larger than 5 MB.
				if (_attachment != null)
					using (var stream = zip.CreateEntry("word/media/attachment.bin", CompressionLevel.NoCompression).Open())
						stream.Write(_attachment, 0, _attachment.Length);
			}
			new UploadExtensibility().OnUpload(new RibbonControl { Context = new Window { Document = new Document(path) } });
			return path;
		}

		private static void Write(ZipArchive zip, string name, XElement part)
		{
			using (var stream = zip.CreateEntry(name).Open())
				part.Save(stream);
		}

		/// <summary>
		/// A record is written as &lt;entity id='…'&gt; holding one element per attribute, with
		/// type and, for references, the target entity as attributes.
		/// </summary>
		private void Record(string entity, string id, string attributes)
		{
			Directory.CreateDirectory(Path.Combine(_org, entity));
			File.WriteAllText(Path.Combine(_org, entity, id + ".xml"), $"<{entity} id='{id}'>{attributes}</{entity}>");
		}

		/// <summary>Writes a SharePoint site with the account's document location, account / Musterfirma, and gives its folder, created when asked.</summary>
		private string SharePointLocation(bool withFolder)
		{
			// The chain is a site with an absolute URL, a library location "account" under it, and
			// a folder location "Musterfirma" under that, regarding the account; these give the
			// path sites/crm/account/Musterfirma.
			string site = Guid.NewGuid().ToString(), library = Guid.NewGuid().ToString();
			Record("sharepointsite", site, "<absoluteurl type='String'>https://sharepoint.example.com/sites/crm</absoluteurl>");
			Record("sharepointdocumentlocation", library, "<relativeurl type='String'>account</relativeurl>" +
				"<parentsiteorlocation type='EntityReference' entity='sharepointsite'>" + site + "</parentsiteorlocation>");
			Record("sharepointdocumentlocation", Guid.NewGuid().ToString(), "<relativeurl type='String'>Musterfirma</relativeurl>" +
				"<parentsiteorlocation type='EntityReference' entity='sharepointdocumentlocation'>" + library + "</parentsiteorlocation>" +
				"<regardingobjectid type='EntityReference' entity='account'>" + AccountId + "</regardingobjectid>");
			string folder = Path.Combine(_root, "data", "sharepoint", "sharepoint.example.com", "sites", "crm", "account", "Musterfirma");
			if (withFolder)
				Directory.CreateDirectory(folder);
			return folder;
		}

		private static byte[] RandomBytes(int count)
		{
			var bytes = new byte[count];
			// Seeding with the count makes the same size always yield the same bytes.
			new Random(count).NextBytes(bytes);
			return bytes;
		}

		private XElement[] Records(string entity)
		{
			string folder = Path.Combine(_org, entity);
			// An entity folder that was never written gives an empty array, so Assert.Empty can
			// check it.
			return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").Select(XElement.Load).ToArray() : new XElement[0];
		}

		[Fact]
		public void Annotation_makes_a_note_on_the_record_holding_the_document()
		{
			string path = Upload();

			Assert.False(Logger._errorFound);
			var note = Assert.Single(Records("annotation"));
			Assert.Equal("Angebot.docx", note.Element("filename").Value);
			// The note body is the Base64 form of the whole uploaded file.
			Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), note.Element("documentbody").Value);
			Assert.Equal(AccountId, note.Element("objectid").Value);
			Assert.Equal("account", note.Element("objectid").Attribute("entity").Value);
		}

		[Fact]
		public void Letter_regards_the_record_and_holds_the_document_as_its_note()
		{
			Upload(("UploadAs", "Letter"));

			var letter = Assert.Single(Records("letter"));
			Assert.Equal(AccountId, letter.Element("regardingobjectid").Value);
			var note = Assert.Single(Records("annotation"));
			Assert.Equal("Angebot.docx", note.Element("filename").Value);
			// The note hangs on the new letter and not directly on the account.
			Assert.Equal(letter.Attribute("id").Value, note.Element("objectid").Value);
			Assert.Equal("letter", note.Element("objectid").Attribute("entity").Value);
		}

		[Fact]
		public void Email_regards_the_record_and_holds_the_document_as_its_attachment()
		{
			string path = Upload(("UploadAs", "email"));

			var email = Assert.Single(Records("email"));
			Assert.Equal(AccountId, email.Element("regardingobjectid").Value);
			var attachment = Assert.Single(Records("activitymimeattachment"));
			Assert.Equal(email.Attribute("id").Value, attachment.Element("objectid").Value);
			Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(path)), attachment.Element("body").Value);
			// The email's copy goes only into the attachment, so no note is made.
			Assert.Empty(Records("annotation"));
		}

		[Fact]
		public void OnlyPdf_makes_only_the_pdf_note()
		{
			Upload(("PdfUpload", "OnlyPdf"));

			var note = Assert.Single(Records("annotation"));
			Assert.Equal("Angebot.pdf", note.Element("filename").Value);
			Assert.Equal("application/pdf", note.Element("mimetype").Value);
			// A PDF file starts with the ASCII header "%PDF".
			Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(note.Element("documentbody").Value)));
		}

		[Fact]
		public void SharePoint_puts_the_document_and_its_pdf_into_the_records_folder()
		{
			string folder = SharePointLocation(true);
			string path = Upload(("UploadAs", "SharePoint"), ("PdfUpload", "WordAndPdf"));

			Assert.False(Logger._errorFound);
			Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(folder, "Angebot.docx")));
			// _pdfPath is the PDF made during this upload, and it must arrive byte for byte.
			Assert.Equal(File.ReadAllBytes(UploadExtensibility._pdfPath), File.ReadAllBytes(Path.Combine(folder, "Angebot.pdf")));
		}

		[Fact]
		public void SharePoint_uploads_a_document_above_2_MB_in_chunks_that_land_whole()
		{
			string folder = SharePointLocation(true);
			// At 5 MB the file exceeds the 2 MB limit in the test's name, and comparing all bytes
			// shows the chunks join without gap or overlap.
			_attachment = RandomBytes(5 * 1024 * 1024);
			string path = Upload(("UploadAs", "SharePoint"));

			Assert.False(Logger._errorFound);
			Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(folder, "Angebot.docx")));
		}

		[Fact]
		public void SharePoint_for_a_record_without_document_location_shows_the_error_and_writes_nothing()
		{
			string folder = SharePointLocation(true);
			// A fresh random EntityId has no document location regarding it, so the folder of the
			// sample account must stay empty.
			Upload(("UploadAs", "SharePoint"), ("EntityId", Guid.NewGuid().ToString()));

			Assert.True(Logger._errorFound);
			Assert.Contains("document location", Logger._lastError);
			Assert.Empty(Directory.GetFiles(folder));
		}

		[Fact]
		public void SharePoint_location_whose_folder_is_missing_shows_the_needs_a_folder_error()
		{
			string folder = SharePointLocation(false);
			Upload(("UploadAs", "SharePoint"));

			Assert.True(Logger._errorFound);
			Assert.Contains("needs a folder", Logger._lastError);
			// The upload must report the error and not create the missing folder itself.
			Assert.False(Directory.Exists(folder));
		}

		[Fact]
		public void CustomTable_puts_a_document_above_4_MB_into_the_file_column_of_a_new_record_pointing_at_the_record()
		{
			// Only the lookup column is declared, as Lookup, so ParseValue can build the reference
			// to the account.
			File.WriteAllText(Path.Combine(_org, "attributes.txt"), "new_dokument.new_accountid=Lookup\n");
			_attachment = RandomBytes(5 * 1024 * 1024);
			string path = Upload(("UploadAs", "CustomTable"), ("PdfUpload", "WordAndPdf"),
			                     ("CustomTable", "new_dokument"), ("LookupColumn", "new_accountid"), ("FileColumn", "new_datei"));

			Assert.False(Logger._errorFound);
			var records = Records("new_dokument");
			// With WordAndPdf there are two records, one for the Word file and one for the PDF,
			// and each points at the account.
			Assert.Equal(2, records.Length);
			Assert.All(records, record => Assert.Equal(AccountId, record.Element("new_accountid").Value));
			// The file body is stored somewhere below the table's folder, so the whole tree is
			// searched for it.
			string word = Assert.Single(Directory.GetFiles(Path.Combine(_org, "new_dokument"), "Angebot.docx", SearchOption.AllDirectories));
			Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(word));
			// The fileattachment records give a MIME type per file name, application/msword for
			// the Word document.
			var files = Records("fileattachment").ToDictionary(file => file.Element("filename").Value, file => file.Element("mimetype").Value);
			Assert.Equal("application/msword", files["Angebot.docx"]);
			Assert.Equal("application/pdf", files["Angebot.pdf"]);
		}

		[Fact]
		public void A_document_without_EntityId_shows_the_error_dialog_whose_log_opens_again_and_creates_nothing()
		{
			Upload(("EntityId", ""));

			Assert.True(Logger._errorFound);
			Assert.Contains("EntityId", Logger._lastError);
			// No entity folder at all means no record of any kind was written.
			Assert.Empty(Directory.GetDirectories(_org));
			// The error dialog is the latest open form with a label showing _lastError, and its
			// log button carries either the English or the German caption.
			var dialog = Application.OpenForms.Cast<Form>()
			                        .Last(form => form.Controls.OfType<System.Windows.Forms.Label>().Any(label => label.Text == Logger._lastError));
			var showLog = dialog.Controls.OfType<Button>().First(button => button.Text == lang.ErrorDialogLogEN || button.Text == lang.ErrorDialogLogDE);
			// Clicking after the log form was closed must show it again, so a closed form is not
			// reused as it stands.
			showLog.PerformClick();
			Logger._errorForm.Close();
			showLog.PerformClick();
			Assert.True(Logger._errorForm.Visible);
			Logger._errorForm.Hide();

			// The next upload starts without the earlier error.
			Upload();
			Assert.False(Logger._errorFound);
		}

		[Fact]
		public void A_CRM_host_without_organisation_shows_the_error_and_creates_nothing()
		{
			// other.example.com has no organisation folder, so the error names that host.
			Upload(("WordUrl", "https://other.example.com/main.aspx"));

			Assert.True(Logger._errorFound);
			Assert.Contains("other.example.com", Logger._lastError);
			Assert.Empty(Directory.GetDirectories(_org));
			// The failed lookup must not create a folder for the unknown host.
			Assert.False(Directory.Exists(Path.Combine(_root, "data", "crm", "other.example.com")));
		}
	}
}
