/*
 * Holds where the current Word document belongs in the CRM system (record URL, organization,
 * entity type, record id) and its upload settings. It derives protocol and host from WordUrl and
 * reads named values from an Office document property collection.
 */
using System;

namespace Uploadbutton
{
	class DocumentProps
	{
		public string WordUrl { get; set; }
		/// <summary>
		/// Protokoll des CRM-Systems &lt; http | https &gt;
		/// </summary>
		public string Protocoll
		{
			get
			{
				try
				{
					return WordUrl.Split('/')[0].TrimEnd(':');
				}
				catch
				{
					return "http";
				}
			}
		}
		/// <summary>
		/// Host des CRM-Systems
		/// </summary>
		public string Host
		{
			get
			{
				try
				{
					// Index 2 is the host, because the empty string between the two slashes sits
					// at index 1. A null URL or one with fewer than three slash-separated parts
					// gives an empty string.
					return WordUrl.Split('/')[2];
				}
				catch
				{
					return string.Empty;
				}
			}
		}

		public string OrgName { get; set; }
		public string TypeName { get; set; }
		public string EntityId { get; set; }
		public string FileName {get;set;}
		public string SharePointUrl { get; set; }
		public UploadType UploadAs { get; set; }
		public PdfType PdfUpload { get; set; }
		/// <summary>
		/// Ist alles auslesbar um upload durchführen zu können
		/// </summary>
		public bool IsUploadable
		{
			get
			{
				return 
					WordUrl != string.Empty &&
					OrgName != string.Empty &&
					TypeName != string.Empty &&
					EntityId != string.Empty;
			}
		}
		public string ClientId { get; set; }

		internal static string GetPropertyValue(object docProperties, string propertyName)
        {
            foreach (Microsoft.Office.Core.DocumentProperty prop in (Microsoft.Office.Core.DocumentProperties)docProperties)
            {
                // Names are compared in lower case, so the first property whose name matches,
                // whatever its casing, wins. With no match the method logs and returns an empty
                // string.
                if (prop.Name.ToLower() == propertyName.ToLower())
                {
	                string value = prop.Value;
	                Logger.WriteLog(false, "Auslesen von Property(" + propertyName + ")",
		                                  "Ausgelesener Wert: " + value);
                    return value;
                }
            }

            Logger.WriteLog(false, "Auslesen von Property(" + propertyName + ")",
                                  "Es konnte kein Wert zugeordnet werden");
            return string.Empty;
        }
    }
}
