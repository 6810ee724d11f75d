/*
 * Static helpers for the WinForms app. They flatten an exception chain into text, find the entry
 * assembly's file name and folder, and show modal message boxes with fixed captions. They also
 * read string values from appSettings, start an external process and build time-stamped trace
 * lines. The only shared state is the one settings reader.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Configuration;
using System.Data;
using System.Xml.Schema;

namespace elrevio
{
	public class AppFunctions
	{
		/// <summary>
		/// One reader serves every GetAppSetting call. GetValue throws when the key is absent from
		/// appSettings.
		/// </summary>
		private static AppSettingsReader fReader = new AppSettingsReader();

		/// <summary>
		/// Walks the InnerException chain from the outermost exception inward and writes one
		/// message per line, so a wrapper around one inner exception yields two lines.
		/// </summary>
		public static string GetExceptionText(Exception ex)
		{
			StringBuilder ErrMsg = new StringBuilder();
			ErrMsg.AppendLine( ex.Message);

			while( ex.InnerException != null)
			{
				ex = ex.InnerException;
				ErrMsg.AppendLine( ex.Message);
			}

			return ErrMsg.ToString();
		}

		public static string GetAppFileName()
		{
			FileInfo f = new FileInfo(Assembly.GetEntryAssembly().Location);
			return f.Name;
		}

		public static string GetAppDirectory()
		{
			FileInfo f = new FileInfo(Assembly.GetEntryAssembly().Location);
			return f.DirectoryName;
		}

		public static void ShowErrorMessage(IWin32Window owner, string aMessage)
		{
			MessageBox.Show(owner, aMessage, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		public static void ShowWarningMessage(IWin32Window owner, string aMessage)
		{
			MessageBox.Show(owner, aMessage, "Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		public static void ShowInfoMessage(IWin32Window owner, string aMessage)
		{
			MessageBox.Show(owner, aMessage, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		public static void ShowStopMessage(IWin32Window owner, string aMessage)
		{
			MessageBox.Show(owner, aMessage, "Stop", MessageBoxButtons.OK, MessageBoxIcon.Stop);
		}

		public static string GetAppSetting(string aKey)
		{
			return (string)fReader.GetValue(aKey, typeof(string));
		}

		public static void ExecuteApp(String Path, String Args)
		{
			Process.Start(Path, Args);
		}

		public static string GetTraceMessage(string type, string message)
		{
			// Produces a dotted date, 24-hour time with milliseconds, the upper-cased type and the
			// message, joined by " -- " and " : ". A null type throws.
			return string.Format("{0:yyyy.MM.dd HH:mm:ss.fff} -- {1} : {2}", 
				DateTime.Now, type.ToUpper(), message);
		}
	}
}
