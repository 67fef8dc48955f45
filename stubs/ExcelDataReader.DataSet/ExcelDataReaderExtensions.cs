// Stand-in for the package ExcelDataReader.DataSet, which no registry here serves. Written from its
// callers in Administration.Data: one DataTable a sheet; with UseHeaderRow the first row names the
// columns; an empty cell is DBNull.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();

            do
            {
                var useHeaderRow = configuration.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow == true;
                var table = new DataTable(reader.Name);

                for (var rowIndex = 0; reader.Read(); rowIndex++)
                {
                    if (rowIndex == 0)
                    {
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var header = useHeaderRow ? Convert.ToString(reader.GetValue(i)) : null;
                            // Every column here is typed object, and a repeated header name
                            // throws, unlike ExcelDataReader, which by default types columns from
                            // their values and renames duplicates with a numeric suffix.
                            table.Columns.Add(string.IsNullOrEmpty(header) ? $"Column{i}" : header, typeof(object));
                        }

                        if (useHeaderRow) continue;
                    }

                    var values = new object[table.Columns.Count];

                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    }

                    table.Rows.Add(values);
                }

                dataSet.Tables.Add(table);
            }
            while (reader.NextResult());

            return dataSet;
        }
    }
}
