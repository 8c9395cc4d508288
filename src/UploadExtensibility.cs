/*
 * When the ribbon button is clicked, the add-in reads the document's custom properties. It saves
 * the document and, if the properties ask for it, exports a PDF to the temp folder. It then sends
 * the Word file, the PDF or both to the CRM as notes, as notes under a new letter or email
 * activity, or as rows of a custom table; for SharePoint it sends the Word file alone. The
 * settings read from the document sit in static fields that outlive a click, and each click
 * overwrites the ones it reads before any upload call. Exceptions raised after the progress window
 * opens are caught and logged, so that window is always closed, and the last error is shown
 * afterwards in a non-modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Microsoft.Xrm.Sdk;

namespace Uploadbutton
{
	/// <summary>
	/// Die Klasse, die Word aufruft: liefert das Ribbon mit dem Upload-Button und führt den Upload aus.
	/// </summary>
	[ComVisible(true)]
	public class UploadExtensibility : IRibbonExtensibility
	{
		/// <summary>
		/// Shared by every click; OnUpload overwrites the properties it reads on each run, so they
		/// reflect the current document only after that step.
		/// </summary>
		internal static DocumentProps _myProps = new DocumentProps();
		/// <summary>
		/// This single bar is reused across uploads; OnUpload removes it from its form before
		/// closing, because closing a shown non-modal form disposes the form together with its
		/// child controls.
		/// </summary>
		internal static ProgressBar _uplBar = new ProgressBar();
		/// <summary>
		/// Set only when a PDF is exported, so after a click without PDF it still holds the path
		/// from an earlier upload.
		/// </summary>
		internal static string _pdfPath = "";
		internal static string _appId = "";
		internal static string _redirectUri = "http://localhost";
		internal static ResourceManager _resManager = lang.ResourceManager;

		private static readonly string _cacheFolder =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Uploadbutton");
		internal static string _sharePointCache = Path.Combine(_cacheFolder, "sharepoint.cache");
		internal static string _dynamicsCache = Path.Combine(_cacheFolder, "dynamics.cache");

		public UploadExtensibility()
		{
			// The constructor makes sure the cache folder exists so the two cache paths above can
			// be written; CreateDirectory does nothing when it is already there.
			Directory.CreateDirectory(_cacheFolder);
			Logger.InitWriteLog();
			AppDomain.CurrentDomain.AssemblyResolve += Helper.ReturnAvailableAssembly;
		}

		public string GetCustomUI(string ribbonID)
		{
			return Helper.GetResourceText("Uploadbutton.UploadExtensibility.xml");
		}

		public void OnUpload(IRibbonControl control)
		{
			// The ribbon control's Context is the Word window, which is how the clicked document
			// is found.
			Document doc = ((Window)control.Context).Document;

			// Neuer Upload: Fehlerstatus zurücksetzen, Sprache und Version
			Logger._errorFound = false;
			// The UI culture is taken anew at each click; ShowErrorDialog picks German texts from
			// it.
			Logger._lcid = CultureInfo.CurrentUICulture.LCID;
			Logger.WriteLog(false, "Upload", "Version: " + Helper.GetVersion());

			// Dokumenteigenschaften auslesen
			object props = doc.CustomDocumentProperties;
			_myProps.WordUrl = DocumentProps.GetPropertyValue(props, "WordUrl");
			_myProps.OrgName = DocumentProps.GetPropertyValue(props, "OrgName");
			_myProps.TypeName = DocumentProps.GetPropertyValue(props, "TypeName");
			_myProps.EntityId = DocumentProps.GetPropertyValue(props, "EntityId");
			// FileName goes through EscapeChar because it becomes part of the temp PDF path below.
			_myProps.FileName = Helper.EscapeChar(DocumentProps.GetPropertyValue(props, "FileName"));
			_myProps.SharePointUrl = DocumentProps.GetPropertyValue(props, "SharePointUrl");
			_myProps.ClientId = DocumentProps.GetPropertyValue(props, "ClientId");
			_appId = _myProps.ClientId;
			// TryParse ignores case, and on a missing or unknown value the out variable keeps its
			// default, the first member, so uploads fall back to Annotation and to NoPdf, meaning
			// the Word file only.
			Enum.TryParse(DocumentProps.GetPropertyValue(props, "UploadAs"), true, out UploadType uploadAs);
			_myProps.UploadAs = uploadAs;
			Enum.TryParse(DocumentProps.GetPropertyValue(props, "PdfUpload"), true, out PdfType pdfUpload);
			_myProps.PdfUpload = pdfUpload;

			// Ohne die nötigen Eigenschaften kein Upload
			if (!_myProps.IsUploadable)
			{
				Logger.SetLastError("Dem Dokument fehlt eine der Eigenschaften WordUrl, OrgName, TypeName oder EntityId.",
				                    "The document lacks one of the properties WordUrl, OrgName, TypeName or EntityId.");
				Logger.WriteLog(true, "Upload", Logger._lastError);
				ShowErrorDialog();
				return;
			}

			// Fortschritt anzeigen, Dokument speichern und bei Bedarf als PDF exportieren
			var progressForm = new Form
				                   {
					                   Text            = "Upload",
					                   Size            = new Size(300, 80),
					                   FormBorderStyle = FormBorderStyle.FixedToolWindow
				                   };
			_uplBar.Value = 0;
			_uplBar.Dock = DockStyle.Fill;
			progressForm.Controls.Add(_uplBar);
			progressForm.Show();

			// For example, WordAndPdf gives both files, OnlyPdf gives the PDF only, and NoPdf and
			// OnlyWordDoc both give the Word file only.
			bool wordWanted = _myProps.PdfUpload != PdfType.OnlyPdf;
			bool pdfWanted = _myProps.PdfUpload != PdfType.NoPdf && _myProps.PdfUpload != PdfType.OnlyWordDoc;
			var files = new List<string>();
			try
			{
				// Saving first makes FullName point to a file on disk that holds the current
				// content, and that file is the one uploaded.
				doc.Save();
				string wordFile = doc.FullName;
				Logger._docFormat = Path.GetExtension(wordFile).TrimStart('.');
				if (wordWanted)
					files.Add(wordFile);
				if (pdfWanted)
				{
					// The PDF is named after the FileName property in the temp folder, so a later
					// export with the same name replaces it.
					_pdfPath = Path.Combine(Path.GetTempPath(), _myProps.FileName + ".pdf");
					doc.ExportAsFixedFormat(_pdfPath, WdExportFormat.wdExportFormatPDF);
					files.Add(_pdfPath);
				}
				_uplBar.Value = 30;

				// Verbindung zum CRM
				if (Dynamics.GetService() == null)
				{
					Logger.SetLastError("Keine Verbindung zum CRM unter " + _myProps.Host + ".",
					                    "No connection to the CRM at " + _myProps.Host + ".");
					Logger.WriteLog(true, "Upload", Logger._lastError);
				}
				else
				{
					_uplBar.Value = 50;
					// Upload je nach Art
					switch (_myProps.UploadAs)
					{
						case UploadType.Annotation:
							// Each selected file becomes its own note, so WordAndPdf creates two.
							foreach (string file in files)
								Dynamics.CreateAnnotation(file);
							break;

						case UploadType.Letter:
						case UploadType.Email:
							// The activity is created first. CreateAnnotation receives only the
							// file, and TypeName and EntityId are switched to the new activity
							// just before it runs. These values stay in _myProps after the click.
							// If creation returns Guid.Empty, nothing is uploaded.
							bool letter = _myProps.UploadAs == UploadType.Letter;
							Guid activityId = letter ? Dynamics.CreateLetter() : Dynamics.CreateEmail();
							if (activityId != Guid.Empty)
							{
								_myProps.TypeName = letter ? "letter" : "email";
								_myProps.EntityId = activityId.ToString();
								foreach (string file in files)
									Dynamics.CreateAnnotation(file);
							}
							break;

						case UploadType.SharePoint:
							// Only the Word file is passed here, so a PDF exported above is not
							// sent in this case.
							SharePoint.SharePointStandardUpload(wordFile);
							break;

						case UploadType.CustomTable:
							string customTable = DocumentProps.GetPropertyValue(props, "CustomTable");
							string lookupColumn = DocumentProps.GetPropertyValue(props, "LookupColumn");
							string fileColumn = DocumentProps.GetPropertyValue(props, "FileColumn");
							foreach (string file in files)
							{
								// One new row is made per file. Its lookup column gets the text
								// "TypeName[EntityId]", for example "account[…id…]", converted by
								// ParseValue for that column. The file then goes into fileColumn
								// of the created row.
								var record = new Entity(customTable);
								record[lookupColumn] = Dynamics.ParseValue(customTable, lookupColumn,
								                                           _myProps.TypeName + "[" + _myProps.EntityId + "]");
								Guid recordId = Dynamics._orgServ.Create(record);
								Dynamics.UploadCustomTable(file, new EntityReference(customTable, recordId), fileColumn);
							}
							break;
					}
					_uplBar.Value = 100;
				}
			}
			catch (Exception ex)
			{
				// The short message is kept for the dialog, and the full exception text with its
				// stack goes to the log.
				Logger._lastError = ex.Message;
				Logger.WriteLog(true, "Upload", ex.ToString());
			}

			// Fortschritt schließen; der Balken bleibt für den nächsten Upload erhalten
			progressForm.Controls.Remove(_uplBar);
			progressForm.Close();
			if (Logger._errorFound)
				ShowErrorDialog();
		}

		/// <summary>
		/// Nicht-modaler Dialog mit dem letzten Fehler, einem Button für das Protokoll und einem zum Schließen.
		/// </summary>
		private static void ShowErrorDialog()
		{
			// Only LCID 1031, German (Germany), gets German button texts; every other culture,
			// including other German ones, gets English.
			bool german = Logger._lcid == 1031;
			var dialog = new Form
				             {
					             Text            = "Upload",
					             Size            = new Size(400, 180),
					             FormBorderStyle = FormBorderStyle.FixedDialog,
					             MaximizeBox     = false
				             };
			var message = new System.Windows.Forms.Label { Text = Logger._lastError, Location = new Point(10, 10), Size = new Size(370, 80) };
			var logButton = new Button
				                {
					                Text     = german ? lang.ErrorDialogLogDE : lang.ErrorDialogLogEN,
					                Location = new Point(10, 100),
					                AutoSize = true
				                };
			var closeButton = new Button
				                  {
					                  Text     = german ? lang.ErrorDialogCloseDE : lang.ErrorDialogCloseEN,
					                  Location = new Point(200, 100),
					                  AutoSize = true
				                  };
			// The dialog is shown with Show, not ShowDialog, so OnUpload returns while it stays
			// open.
			logButton.Click += Logger.ShowLog;
			closeButton.Click += (sender, e) => dialog.Close();
			dialog.Controls.Add(message);
			dialog.Controls.Add(logButton);
			dialog.Controls.Add(closeButton);
			dialog.Show();
		}
	}
}
