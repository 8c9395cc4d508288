// Stand-in for the Office interop types (Microsoft.Office.Core, Microsoft.Office.Interop.Word) that
// Word hands to the add-in. Word itself is not rebuilt: a Document is read from a .docx file (its
// text and docProps/custom.xml), and ExportAsFixedFormat writes a minimal one-page PDF of that text.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
	public interface IRibbonExtensibility
	{
		string GetCustomUI(string RibbonID);
	}

	public interface IRibbonControl
	{
		string Id { get; }
		object Context { get; }
	}

	public class DocumentProperty
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	public class DocumentProperties : List<DocumentProperty>
	{
	}
}

namespace Microsoft.Office.Interop.Word
{
	public enum WdExportFormat
	{
		wdExportFormatPDF = 17
	}

	public class RibbonControl : Microsoft.Office.Core.IRibbonControl
	{
		public string Id { get; set; }
		public object Context { get; set; }
	}

	public class Window
	{
		public Document Document { get; set; }
	}

	public class Document
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
		private readonly List<string> _paragraphs = new List<string>();
		private readonly Microsoft.Office.Core.DocumentProperties _properties = new Microsoft.Office.Core.DocumentProperties();

		public Document(string fileName)
		{
			FullName = Path.GetFullPath(fileName);
			using (var zip = ZipFile.OpenRead(FullName))
			{
				XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
				foreach (var paragraph in Part(zip, "word/document.xml").Descendants(w + "p"))
					_paragraphs.Add(string.Concat(paragraph.Descendants(w + "t").Select(t => t.Value)));
				foreach (var property in Part(zip, "docProps/custom.xml").Elements().Where(e => e.Name.LocalName == "property"))
					_properties.Add(new Microsoft.Office.Core.DocumentProperty
					                             {
						                             Name  = (string)property.Attribute("name"),
						                             Value = property.Elements().FirstOrDefault()?.Value
					                             });
			}
		}

		public string FullName { get; }

		public object CustomDocumentProperties => _properties;

		private static XElement Part(ZipArchive zip, string name)
		{
			var entry = zip.GetEntry(name);
			if (entry == null)
				return new XElement("none");
			using (var stream = entry.Open())
				return XElement.Load(stream);
		}

		/// <summary>The stand-in holds no edits, so the file on disk already is the saved document.</summary>
		public void Save()
		{
		}

		public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
		{
			// Latin-1 takes one byte a character, so lengths and offsets are counted in characters.
			var content = new StringBuilder("BT /F1 11 Tf 56 790 Td 14 TL");
			// Only the first 52 paragraphs reach the single page, and lines are not wrapped,
			// whereas Word exports the whole document over as many pages as it needs. ExportFormat
			// is ignored, so the output is always PDF.
			foreach (string line in _paragraphs.Take(52))
				content.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
			content.Append(" ET");
			string[] objects =
			{
				"<< /Type /Catalog /Pages 2 0 R >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
				"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
				"<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream"
			};
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				offsets.Add(pdf.Length);
				pdf.Append(i + 1 + " 0 obj\n" + objects[i] + "\nendobj\n");
			}
			int xref = pdf.Length;
			pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
			foreach (int offset in offsets)
				pdf.Append(offset.ToString("D10") + " 00000 n \n");
			pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			File.WriteAllBytes(OutputFileName, Latin1.GetBytes(pdf.ToString()));
		}
	}
}
