// Stand-in for Word, the host program, which is not rebuilt. `Word.exe <doc.docx>` opens the document,
// loads Uploadbutton.dll from its own folder, creates the class that implements IRibbonExtensibility,
// and shows a window with a button per <button> of its ribbon XML (its label); a click invokes the
// method named in onAction with a RibbonControl whose Context is the document's Window. Nothing more.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace Word
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			var window = new Window { Document = new Document(args[0]) };
			var addIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uploadbutton.dll"));
			Type type = addIn.GetTypes().First(t => typeof(IRibbonExtensibility).IsAssignableFrom(t));
			object instance = Activator.CreateInstance(type);
			var ribbon = XElement.Parse(((IRibbonExtensibility)instance).GetCustomUI("Microsoft.Word.Document"));

			var form = new Form { Text = Path.GetFileName(args[0]) + " - Word", Size = new Size(400, 150) };
			var panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
			foreach (var button in ribbon.Descendants().Where(e => e.Name.LocalName == "button"))
			{
				var control = new RibbonControl { Id = (string)button.Attribute("id"), Context = window };
				MethodInfo onAction = type.GetMethod((string)button.Attribute("onAction"));
				var ribbonButton = new Button { Text = (string)button.Attribute("label"), AutoSize = true };
				ribbonButton.Click += (sender, e) => onAction.Invoke(instance, new object[] { control });
				panel.Controls.Add(ribbonButton);
			}
			form.Controls.Add(panel);
			Application.Run(form);
		}
	}
}
