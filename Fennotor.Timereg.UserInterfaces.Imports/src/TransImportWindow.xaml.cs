/*
 * Runs the import window for message and hour-transaction imports. On load, each of two grids gets
 * its columns from a layout fetched through the connection. Every hour column gets its own style
 * whose triggers paint a cell red when CellValidationConverter, through TransImport.ValidateCell,
 * rejects it. Tabs for an absent import are hidden, and then both imports reload into the grids.
 * Buttons reload or run the imports, and key handlers blank, paste into, or copy error text from
 * the current cell.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Timereg.Data.Imports;
using Fennotor.Common.Utils.WPF;
using Fennotor.Timereg.Data.UniT;
using System.Windows.Input;
using System.Data.SqlClient;

namespace Fennotor.Timereg.UserInterfaces.Imports
{
	/// <summary>
	/// Interaction logic for TransImportWindow.xaml
	/// </summary>
	public partial class TransImportWindow: Window
	{
		public IUniClientConnection Connection { get; set; }
		public MessageImport MessageImport { get; set; }
		public TransImport TransImport { get; set; }

		private DataGridHelp dghTrans;
		private DataGridHelp dghMessages;

		public TransImportWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded( object sender, RoutedEventArgs e )
		{
			// dgTrans setup.

			CellValidationConverter cvc = new CellValidationConverter( this );

			dghTrans = new DataGridHelp( dgTrans );
			try
			{
				// Columns come from the "latList" layout of "TimTransImport", turned into a
				// DataTable.
				dghTrans.Setup( UniLayout.Load( Connection, "TimTransImport", "latList" ).ToDataTable() );

				Style dfltStyle = (Style)Resources["DefaultCellStyle"];

				foreach( DataGridColumnInfo info in dghTrans.ColumnInfo )
				{
					DataGridColumn col = info.DataGridColumn;
					// A separate style based on DefaultCellStyle is made per column, so its
					// triggers see only that column. In the trigger's MultiBinding, the first
					// binding to the column value makes the trigger re-evaluate when the value
					// changes. The empty second binding passes the row item, and
					// ConverterParameter passes the column name.
					col.CellStyle = new Style( typeof( DataGridCell ), dfltStyle );

					// Trigger for validation error.
					col.CellStyle.Triggers.Add(
						new DataTrigger()
						{
							Binding = new MultiBinding() { Bindings = { new Binding( info.BindingPath ), new Binding() }, Converter = cvc, ConverterParameter = info.Name },
							Value = CellState.InvalidValue,
							Setters = { new Setter( Control.BackgroundProperty, Brushes.Red ) }
						}
						);

					// Trigger for selected cell colors.
					col.CellStyle.Triggers.Add(
						new Trigger()
						{
							Property = DataGridCell.IsSelectedProperty,
							Value = true,
							Setters =
							{
								new Setter( Control.ForegroundProperty, Brushes.Black ),
								new Setter( Control.BackgroundProperty, Brushes.LightSteelBlue )
							}
						}
					);
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.ToString() );
				// Returning here skips the messages grid, tab hiding and data loading, leaving the
				// window empty.
				return;
			}

			// dgMessages setup.

			dghMessages = new DataGridHelp( dgMessages );
			try
			{
				dghMessages.Setup( UniLayout.Load( Connection, "TimTransImportMessages", "latList" ).ToDataTable() );
				// Message type numbers in the "Type" column are shown as descriptions looked up by
				// MessageTypeToDescriptionConverter.
				dghMessages.ColumnInfo["Type"].DataGridColumn.Binding.Converter = new MessageTypeToDescriptionConverter( Connection );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.ToString() );
				return;
			}

			if( MessageImport == null )
			{
				tabMessages.Visibility = Visibility.Hidden;
			}

			if( TransImport == null )
			{
				tabHours.Visibility = Visibility.Hidden;
			}


			try
			{
				ReloadData();

				// With no message import or no messages, the window opens on the hours tab.
				if( MessageImport == null || MessageImport.CurrentData.Count < 1 )
				{
					tabHours.IsSelected = true;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.ToString() );
			}
		}

		private void ReloadData()
		{
			// Both grids are detached first, so an exception from either reload leaves every grid
			// not yet reached without data.
			dgMessages.DataContext = null;
			dgTrans.DataContext = null;

			if( MessageImport != null )
			{
				MessageImport.ReloadData();
				dgMessages.DataContext = MessageImport.CurrentData;
			}

			if( TransImport != null )
			{
				TransImport.ReloadData();
				dgTrans.DataContext = TransImport.CurrentData;
			}
		}

		private void btnRefresh_Click( object sender, RoutedEventArgs e )
		{
			ReloadData();
		}

		private void btnImport_Click( object sender, RoutedEventArgs e )
		{
			// The buttons are disabled while the imports run synchronously, and finally re-enables
			// them even after an error. Messages are imported before hours, and an exception in
			// the message import skips the hour import.
			btnImport.IsEnabled = false;
			btnRefresh.IsEnabled = false;
			try
			{
				try
				{
					if( MessageImport != null )
					{
						MessageImport.Import();
					}

					if( TransImport != null )
					{
						TransImport.Import();
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error );
				}
			}
			finally
			{
				btnImport.IsEnabled = true;
				btnRefresh.IsEnabled = true;
			}
		}

		private void ClearCell( DataGrid dataGrid )
		{
			SetCellContent( dataGrid, "" );
		}

		/// <summary>
		/// Edits the current cell by starting an edit, writing through the editing TextBox and
		/// committing. Any exception cancels the edit and is rethrown to the caller.
		/// </summary>
		private void SetCellContent( DataGrid dataGrid, string value )
		{
			dataGrid.BeginEdit();
			try
			{
				DataGridCellInfo cell = dataGrid.CurrentCell;
				// After BeginEdit, the content for the current item is the column's editing
				// element.
				FrameworkElement content = cell.Column.GetCellContent( cell.Item );
				TextBox textBox = content as TextBox;
				// Non-text columns are left unchanged, and the edit started above is cancelled.
				if( textBox == null )
				{
					dataGrid.CancelEdit();
					return;
				}

				textBox.Text = value;
				dataGrid.CommitEdit();
			}
			catch
			{
				dataGrid.CancelEdit();
				throw;
			}
		}

		/// <summary>
		/// Keys handled here are marked Handled so the grid's own key handling does not also act on
		/// them.
		/// </summary>
		private void dgTrans_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			var dg = (DataGrid)sender;

			switch( e.Key )
			{
				case Key.Delete:
					{
						// Blank selected cell.
						SetCellContent( dg, null );
						e.Handled = true;
						return;
					}
				case Key.V:
					{
						// Ctrl-V = Paste to selected cell.
						if( e.KeyboardDevice.Modifiers == ModifierKeys.Control )
						{
							try
							{
								// A FormatException from the paste is swallowed, but the key is
								// still marked handled.
								SetCellContent( dg, Clipboard.GetText() );
							}
							catch( FormatException )
							{
							}

							e.Handled = true;
							return;
						}

						break;
					}
				case Key.E:
					{
						// Copy error info (HYPER ultra-secret combo...).
						if( e.KeyboardDevice.Modifiers == ( ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift ) )
						{
							// This works only when the current row is an Import_Message.
							Import_Message msg = dg.CurrentItem as Import_Message;
							// Only messages with an import error are handled; others are ignored in
							// release builds.
							if( msg == null || msg.ImportException == null )
							{
								Debug.Assert( false );
								return;
							}

							Clipboard.SetText( msg.ImportException.ToString() );
							e.Handled = true;
						}

						break;
					}
			}
		}

		private void miCopyMessageData_Click( object sender, RoutedEventArgs e )
		{
			MenuItem mi = e.Source as MenuItem;
			// The menu item's DataContext is the message row it was opened on.
			Import_Message msg = mi.DataContext as Import_Message;
			if( msg.Data == null )
			{
				Debug.Assert( false );
				return;
			}

			Clipboard.SetText( msg.Data );
		}

		private void btnClose_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}
	}

	class CellValidationConverter : IMultiValueConverter
	{
		/// <summary>
		/// The window is kept rather than its TransImport, so each evaluation reads the TransImport
		/// set at that moment.
		/// </summary>
		TransImportWindow TransImportWindow;
		public CellValidationConverter( TransImportWindow transImportWindow )
		{
			TransImportWindow = transImportWindow;
		}

		public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// values[1] is the row item from the empty binding, and values[0] only drives
			// re-evaluation. A row that is not an Import_TransMain, such as the new-row
			// placeholder, counts as valid.
			Import_TransMain imp = values[1] as Import_TransMain;
			if( imp == null )
			{
				// new/pending row.
				return CellState.Valid;
			}

			string columnName = (string)parameter;

			// For example, if ValidateCell returns false for column "Hours", the result is
			// InvalidValue and the DataTrigger sets a red background.
			bool val = TransImportWindow.TransImport.ValidateCell( columnName, imp );
			return val ? CellState.Valid : CellState.InvalidValue;
		}

		public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
		{
			// Only Convert is needed, because style trigger bindings never write back.
			throw new NotImplementedException();
		}
	}

	class MessageTypeToDescriptionConverter : IValueConverter
	{
		IUniClientConnection Connection;
		UniTDbContext UniT;

		public MessageTypeToDescriptionConverter( IUniClientConnection connection )
		{
			// A separate database context is built on the same server and credentials. Only the
			// catalog is switched, for example ClientNo 12 gives "unit_12".
			Connection = connection;

			// Create temporary UniTDbContext.
			SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder( Connection.ConnectionString );
			csb.InitialCatalog = "unit_" + Connection.ClientNo;
			UniT = new UniTDbContext( new SqlConnection( csb.ToString() ) );
		}

		public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			// The value must be a boxed int, or the cast throws. Each call runs its own lookup in
			// MessageTypes. An unmatched type 7 is shown as "Ukjent (7)".
			int type = (int)value;
			var desc = UniT.MessageTypes.Where( x => x.ID == type ).Select( x => x.Description ).FirstOrDefault();
			return desc ?? "Ukjent (" + type + ")";
		}

		public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			throw new NotImplementedException();
		}
	}
}
