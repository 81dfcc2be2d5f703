using System.Collections.Generic;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Interop.UniV3.Layouts
{
    /// <summary>
    /// A layout from the host's layout library. Its text has one column a line, as field=header;
    /// a line without a header uses the field as header.
    /// </summary>
    public class UniLayout
    {
        private List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();

        public static UniLayout Load(IUniClientConnection connection, string name, string type)
        {
            var layout = new UniLayout();
            foreach (var line in connection.GetLayout(name, type).Split('\n'))
            {
                var parts = line.Split(new[] { '=' }, 2);
                var field = parts[0].Trim();
                if (field.Length > 0)
                {
                    layout.Columns.Add(new KeyValuePair<string, string>(field, parts.Length > 1 ? parts[1].Trim() : field));
                }
            }
            return layout;
        }

        /// <summary>
        /// An empty table with one column a layout column: ColumnName is the field, Caption the header.
        /// </summary>
        public DataTable ToDataTable()
        {
            var table = new DataTable();
            foreach (var column in Columns)
            {
                table.Columns.Add(column.Key).Caption = column.Value;
            }
            return table;
        }
    }
}
