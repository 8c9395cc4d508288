using System;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Uploadbutton
{
	[ComVisible(true)]
	public class UploadExtensibility
	{
		internal static DocumentProps _myProps = new DocumentProps();
		internal static ProgressBar _uplBar = new ProgressBar();
		internal static string _pdfPath = "";
		internal static string _appId = "";
		internal static string _redirectUri = "http://localhost";
		internal static ResourceManager _resManager = lang.ResourceManager;

		private static readonly string _cacheFolder =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Uploadbutton");
		internal static string _sharePointCache = Path.Combine(_cacheFolder, "sharepoint.cache");
		internal static string _dynamicsCache = Path.Combine(_cacheFolder, "dynamics.cache");
	}
}
