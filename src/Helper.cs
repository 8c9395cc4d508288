/*
 * Shared helpers for the add-in. It reports the assembly's file version, reads embedded resources
 * as text, turns strings into ASCII bytes and cleans document names of characters that file names
 * or URLs can't take. It also redirects failed loads of certain identity and extension assemblies
 * to whatever version can be loaded, and opens a SharePoint client context through interactive
 * login with a serialized token cache.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using PnP.Framework;

namespace Uploadbutton
{
	class Helper
	{
        internal static string GetVersion()
        {
            var myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return myFileVersionInfo.FileMajorPart + "." + myFileVersionInfo.FileMinorPart + "." + myFileVersionInfo.FileBuildPart;
        }
        internal static string GetResourceText(string resourceName)
        {
            var asm  = Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();            

            for (int i = 0; i < resourceNames.Length; ++i)
            { 
                    // Manifest resource names are compared without regard to case. The first match
                    // is read completely as text, and null means no resource matched.
                    if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                        {
                            if (resourceReader != null)
                            {
                                return resourceReader.ReadToEnd(); // return the resource value
                            }
                        }
                    }
            }
            
            return null;
        }

        internal static byte[] StringToByteArray(string str)
        {
            // ASCII encoding gives one byte per character and replaces any non-ASCII character
            // with '?'.
            var encoding = new ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        internal static string EscapeChar(string docname)
        {
            // Two passes are run because a replacement can leave new double sequences. For
            // example, "a___b" becomes "a__b" after the first pass and "a_b" after the second.
            // Every listed character becomes an underscore, and so do runs of two spaces.
            for (int i = 0; i < 2; i++)
            {
                //turn..into _
                docname = docname.Replace("..", "_");

                docname = docname.Replace("&", "_");

                //turn %into _
                docname = docname.Replace("%", "_");

                //turn #into _
                docname = docname.Replace("#", "_");

                //turn :into _
                docname = docname.Replace(":", "_");

                //turn <into _
                docname = docname.Replace("<", "_");

                //turn >into _
                docname = docname.Replace(">", "_");

                //turn ?into _
                docname = docname.Replace("?", "_");

                //turn /into _
                docname = docname.Replace("/", "_");

                //turn {into _
                docname = docname.Replace("{", "_");

                //turn |into _
                docname = docname.Replace("|", "_");

                //turn }into _
                docname = docname.Replace("}", "_");

                //turn # into _
                docname = docname.Replace("#", "_");

                // turn 2 whitespaces into _
                docname = docname.Replace("  ", "_");

                // turn 2 underscores into _
                docname = docname.Replace("__", "_");
                
                //turn [into _
                docname = docname.Replace("[", "_");

                //turn ]into _
                docname = docname.Replace("]", "_");
            }

            return docname;
        }

        /// <summary>
        /// Matches the AssemblyResolve handler signature. For a full display name starting with one
        /// of the listed prefixes, it strips everything from the first comma and loads by simple
        /// name, so any available version is accepted. Other full names return null without
        /// logging.
        /// </summary>
        internal static Assembly ReturnAvailableAssembly(object sender, ResolveEventArgs args)
        {
            if (args.Name.Contains(","))
            {
                if (args.Name.StartsWith("Microsoft.IdentityModel.Clients.ActiveDirectory") || args.Name.StartsWith("Microsoft.Identity.Client") ||
                    args.Name.StartsWith("Microsoft.IdentityModel.Abstractions") || args.Name.StartsWith("Microsoft.Extensions.DependencyInjection") ||
                    args.Name.StartsWith("Microsoft.Extensions.DependencyInjection.Abstractions") || args.Name.StartsWith("System.Configuration.ConfigurationManager") ||
                    args.Name.StartsWith("Microsoft.Extensions.Http") || args.Name.StartsWith("Microsoft.Extensions.Options") ||
                    args.Name.StartsWith("Microsoft.Extensions.Logging.Abstractions") || args.Name.StartsWith("System.Runtime.CompilerServices.Unsafe") ||
                    args.Name.StartsWith("System.Diagnostics.DiagnosticSource"))
                {

                    Logger.WriteLog(false, "ReturnAvailableAssembly",
                        $"Assembly '{args.Name}' nicht gefunden -> Suche nach alternativer Version");

                    // The regex removes version, culture and public key token:
                    // "Microsoft.Identity.Client, Version=..., Culture=neutral" becomes
                    // "Microsoft.Identity.Client".
                    var regX = new Regex(@",.*");
                    return Assembly.Load(regX.Replace(args.Name,string.Empty));
                }
            }

            // A request for a bare name, including a retry of a name stripped above, has no comma,
            // so it only logs and returns null.
            if (!args.Name.Contains(","))
            {
                Logger.WriteLog(false, "ReturnAvailableAssembly", "keine Alternative gefunden");
            }

            return null;
        }

        internal static async Task<ClientContext> ReturnContext(string siteColl)
        {
            // Uses the app id and redirect URI from UploadExtensibility.
            // TokenCacheHelper.EnableSerialization is hooked in when the token cache is created,
            // so signed-in tokens can be reused.
            var authenticationManager =
                AuthenticationManager.CreateWithInteractiveLogin(UploadExtensibility._appId, 
                                                                 UploadExtensibility._redirectUri, 
                                                                 onTokenCacheCreated: TokenCacheHelper.EnableSerialization);
            return await authenticationManager.GetContextAsync(siteColl);
        }
    }
}
