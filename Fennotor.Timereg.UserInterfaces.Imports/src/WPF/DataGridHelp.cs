using System.Collections.ObjectModel;
using System.Data;
using System.Windows.Controls;
using System.Windows.Data;

namespace Fennotor.Common.Utils.WPF
{
    public enum CellState
    {
        Valid,
        InvalidValue
    }

    /// <summary>
    /// A text column whose Binding is a Binding, so that its converter can be set.
    /// </summary>
    public class DataGridBindingColumn : DataGridTextColumn
    {
        public new Binding Binding
        {
            get { return (Binding)base.Binding; }
            set { base.Binding = value; }
        }
    }

    public class DataGridColumnInfo
    {
        public string Name { get; set; }
        public string BindingPath { get; set; }
        public DataGridBindingColumn DataGridColumn { get; set; }
    }

    /// <summary>
    /// The column infos in grid order, by name.
    /// </summary>
    public class DataGridColumnInfoCollection : KeyedCollection<string, DataGridColumnInfo>
    {
        protected override string GetKeyForItem(DataGridColumnInfo item)
        {
            return item.Name;
        }
    }

    public class DataGridHelp
    {
        private DataGrid DataGrid;
        public DataGridColumnInfoCollection ColumnInfo { get; private set; }

        public DataGridHelp(DataGrid dataGrid)
        {
            DataGrid = dataGrid;
            ColumnInfo = new DataGridColumnInfoCollection();
        }

        /// <summary>
        /// Puts one text column a table column into the grid: header = Caption, bound to the
        /// member named ColumnName.
        /// </summary>
        public void Setup(DataTable table)
        {
            DataGrid.Columns.Clear();
            ColumnInfo.Clear();
            foreach (DataColumn column in table.Columns)
            {
                var gridColumn = new DataGridBindingColumn { Header = column.Caption, Binding = new Binding(column.ColumnName) };
                DataGrid.Columns.Add(gridColumn);
                ColumnInfo.Add(new DataGridColumnInfo { Name = column.ColumnName, BindingPath = column.ColumnName, DataGridColumn = gridColumn });
            }
        }
    }
}
