/*
 * Keeps the add-in's state for messages and logging in static fields: the UI language, the
 * document format, the last error text, and a growing text log in a window that stays hidden until
 * ShowLog is called. InitWriteLog must build that window before WriteLog is first called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Uploadbutton
{
	class Logger
	{
		/// <summary>
		/// 1031 selects the German text in SetLastError and in the annotation subject; any other
		/// value selects English.
		/// </summary>
		internal static int _lcid;
		/// <summary>
		/// File extension used for uploads that are not PDF.
		/// </summary>
		internal static string _docFormat;
		internal static string _lastError;
		internal static bool   _errorFound = false;
		internal static TextBox _errorBox;
		internal static Form _errorForm;
		internal static string SetLastError(string german, string english)
        {
            _lastError = _lcid == 1031 ? german : english;
            return _lastError;
        }
		/// <summary>
		/// Appends to the log box, so InitWriteLog must run before the first call; once an error is
		/// logged, _errorFound stays true until OnUpload resets it for the next upload.
		/// </summary>
		internal static void WriteLog(bool Debug, string type, string message)
		{
			_errorFound = Debug || _errorFound;
			_errorBox.Text += Debug ? "Error: " : "Info: ";
			_errorBox.Text += type + Environment.NewLine;
			_errorBox.Text += message + Environment.NewLine + Environment.NewLine;

		}

		internal static void InitWriteLog()
		{
			// build form
			_errorForm = new Form
				             {
					             Text          = lang.HeadLineLogForm,
					             Size          = new Size(500, 600),
					             MaximizeBox   = false,
					             FormBorderStyle = FormBorderStyle.FixedSingle
				             };

			// The box is sized once to the form's client area; the form has a fixed border and no
			// maximize box, so that size stays right.
			_errorBox = new TextBox
				            {
					            Size      = _errorForm.ClientSize,
					            ReadOnly  = true,
					            Multiline = true,
					            ScrollBars = ScrollBars.Vertical
				            };
			_errorForm.Controls.Add(_errorBox);
			// A close by the user is cancelled and the form is only hidden, so the log text
			// survives and can be shown again. Other close reasons still close the form.
			_errorForm.FormClosing += (sender, e) => { e.Cancel = e.CloseReason == CloseReason.UserClosing; _errorForm.Hide(); };
			_errorBox.Text += lang.PrefixZeit + DateTime.Now + Environment.NewLine + Environment.NewLine;
		}

		internal static void ShowLog(object sender, EventArgs e)
		{
			_errorForm.Show();
		}
    }
}
