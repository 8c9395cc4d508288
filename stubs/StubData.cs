// Stand-in helper: the folder that holds the data of the stand-in CRM and SharePoint, named by the
// environment variable STUB_DATA (default stubs/data).
using System;

namespace Stubs
{
	static class StubData
	{
		internal static string Folder(params string[] parts)
		{
			string root = Environment.GetEnvironmentVariable("STUB_DATA");
			if (string.IsNullOrEmpty(root))
				root = System.IO.Path.Combine("stubs", "data");
			return System.IO.Path.Combine(root, System.IO.Path.Combine(parts));
		}
	}
}
