/*
 * Indexes the rows of a DataTable by the value in one column.
 */
using System.Collections.Generic;
using System.Data;

namespace Fennotor.Common.Utils
{
    public static class DataTableExtensions
    {
        public static Dictionary<object, DataRow> GetRowDictionary(this DataTable dataTable, string columnName)
        {
            var indexColumn = dataTable.Columns[columnName];
            var dictionary = new Dictionary<object, DataRow>();
            foreach (DataRow row in dataTable.Rows)
            {
                // Dictionary.Add throws on a repeated value, so the column must be unique across
                // all rows.
                dictionary.Add(row[indexColumn], row);
            }
            return dictionary;
        }
    }
}
