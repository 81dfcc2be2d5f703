/*
 * Wraps a TransImportWindow so callers outside WPF can show it. The constructor takes the
 * connection and the caller sets MessageImport and TransImport. Setup then builds the window and
 * copies them in, and ShowDialog shows it.
 */
using System;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using System.Windows.Forms;

namespace Fennotor.Timereg.UserInterfaces.Imports
{
	public class TransImportGUI
	{
		private TransImportWindow Window;

		public IUniClientConnection Connection { get; set; }
		public MessageImport MessageImport { get; set; }
		public TransImport TransImport { get; set; }

		public TransImportGUI(IUniClientConnection connection)
		{
			Connection = connection;
		}

		public void Setup()
		{
			// Only TransImport is required here; a null MessageImport is allowed, and the window
			// then hides the messages tab.
			if (TransImport == null)
			{
				throw new ApplicationException("TransImport has not been set.");
			}

			Window = new TransImportWindow();
			Window.Connection = Connection;
			Window.MessageImport = MessageImport;
			Window.TransImport = TransImport;
		}

		public bool ShowDialog()
		{
			try
			{
				// A null dialog result counts as false. If Setup was never called, the null Window
				// throws here, and that is shown as an error and reported as false like any other
				// exception.
				return Window.ShowDialog() ?? false;
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}
	}
}
