namespace Uploadbutton
{
	/// <summary>
	/// Wohin das Dokument hochgeladen wird (Dokument-Property UploadAs); Annotation ist der Standard.
	/// </summary>
	enum UploadType
	{
		Annotation,
		Letter,
		Email,
		SharePoint,
		CustomTable
	}

	/// <summary>
	/// Welche Dateien hochgeladen werden (Dokument-Property PdfUpload): die Word-Datei außer bei
	/// OnlyPdf, das PDF außer bei NoPdf und OnlyWordDoc.
	/// </summary>
	enum PdfType
	{
		NoPdf,
		OnlyWordDoc,
		OnlyPdf,
		WordAndPdf
	}

	enum CheckStatus
	{
		Exist,
		Lack,
		Error
	}
}
