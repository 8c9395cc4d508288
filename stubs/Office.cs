// Stand-in for the Office interop types (Microsoft.Office.Core) that Word hands to the add-in.
// Word itself is not rebuilt: these are plain classes holding what the add-in reads.
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
	public class DocumentProperty
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	public class DocumentProperties : List<DocumentProperty>
	{
	}
}
