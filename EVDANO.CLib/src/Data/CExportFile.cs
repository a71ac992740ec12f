/*
 * Writes the rows of a DataTable, DataSet or SqlDataReader to a text file, joining cells with a
 * caller-chosen separator and returning the same filePath it was given. The DataTable overloads
 * that take headers write that text verbatim as the first line, or build a header row from column
 * names when it is empty and autoHeaders is set. They then replace semicolons with periods, double
 * embedded quotes, reduce line breaks to \n, and wrap each cell in quotes or in a =Texto formula.
 * The overloads taking capacidad append to the file and collect rows in a StringBuilder, writing
 * it out whenever the next row would reach its capacity.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Data.SqlClient;

namespace EVDANO.CLib.Data {
    public class CExportFile {
        /// <summary>
        /// Uses a comma separator and otherwise the defaults of the overload below.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath) {
            return exportToCsvFile(table, filePath, ",");
        }

        /// <summary>
        /// Passes empty headers with autoHeaders and comillas set, so the header row is built from
        /// quoted column names and every cell is quoted; the file is overwritten, not appended to.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath, String separator) {
            return exportToCsvFile(table, filePath, separator, "", true, true);
        }

        /// <summary>
        /// The header row comes from headers when it is non-empty; otherwise, with autoHeaders, it
        /// is built from column names, each always quoted; with neither, no header line is written.
        /// comillas false strips every quote from data cells after they are built, which also
        /// removes the quotes doubled for escaping.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath, String separator, string headers, Boolean autoHeaders, Boolean comillas) {

            StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
            string value;
            string sep = "";
            string csv = headers;
            // The non-short-circuit & evaluates both operands; the header is generated only when
            // no headers text was given and autoHeaders is true.
            if (csv == string.Empty & autoHeaders) {
                foreach (DataColumn column in table.Columns) {
                    //Add the Header row for CSV file.

                    csv += sep + "\"";
                    csv += column.ColumnName;
                    csv += "\"";
                    sep = separator;
                }
            }
            if (csv != string.Empty) {
                writer.WriteLine(csv);
            }

            //Add the Data rows.
            foreach (DataRow row in table.Rows) {
                sep = "";
                csv = "";
                for (int i = 0; i < table.Columns.Count; i++) {
                    csv += sep;
                    // Semicolons become periods before quoting, whatever the separator, so a cell
                    // holding 1;2 is written as 1.2.
                    value = row[i].ToString().Replace(";", ".");
                    value = value.Replace("\"", "\"\"");
                    value = value.Replace("\r\n", "\n");
                    value = value.Replace("\n\r", "\n");
                    value = value.Replace("\r", "\n");

                    // Only these two exact column names get the formula form: for Id Departamento
                    // holding 5 the cell becomes "=Texto(5;""00"")", with format 00; Id Municipio
                    // uses 00000.
                    if (table.Columns[i].ColumnName == "Id Departamento") {
                        value = "\"=Texto(" + value + ";\"\"00\"\")\"";
                    } else if (table.Columns[i].ColumnName == "Id Municipio") {
                        value = "\"=Texto(" + value + ";\"\"00000\"\")\"";
                    }
                    else {
                        value = "\"" + value + "\"";
                    }
                    if (!comillas) {
                        // Example with comillas false: ab"c is doubled to ab""c, wrapped as
                        // "ab""c", then every quote is removed, leaving abc.
                        value = value.Replace("\"", "");
                    }

                    csv += value;
                    sep = separator;
                }
                writer.WriteLine(csv);
            }
            writer.Close();
            return filePath;
        }


        /// <summary>
        /// Same as the overload above, except comillasHeader decides whether generated column names
        /// are quoted; headers text passed in is written unchanged either way.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath, String separator, string headers, Boolean autoHeaders, Boolean comillas, Boolean comillasHeader) {

            StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
            string value;
            string sep = "";
            string csv = headers;
            if (csv == string.Empty & autoHeaders) {
                foreach (DataColumn column in table.Columns) {
                    //Add the Header row for CSV file.
                    csv += sep;
                    if (comillasHeader) {
                        csv += "\"";
                    }
                    csv += column.ColumnName;
                    if (comillasHeader) {
                        csv += "\"";
                    }
                    sep = separator;
                }
            }
            if (csv != string.Empty) {
                writer.WriteLine(csv);
            }

            //Add the Data rows.
            foreach (DataRow row in table.Rows) {
                sep = "";
                csv = "";
                for (int i = 0; i < table.Columns.Count; i++) {
                    csv += sep;
                    value = row[i].ToString().Replace(";", ".");
                    value = value.Replace("\"", "\"\"");
                    value = value.Replace("\r\n", "\n");
                    value = value.Replace("\n\r", "\n");
                    value = value.Replace("\r", "\n");
                    if (table.Columns[i].ColumnName == "Id Departamento") {
                        value = "\"=Texto(" + value + ";\"\"00\"\")\"";
                    } else if (table.Columns[i].ColumnName == "Id Municipio") {
                        value = "\"=Texto(" + value + ";\"\"00000\"\")\"";
                    } else {
                        value = "\"" + value + "\"";
                    }
                    if (!comillas) {
                        value = value.Replace("\"", "");
                    }
                    csv += value;
                    sep = separator;
                }
                writer.WriteLine(csv);
            }
            writer.Close();
            return filePath;
        }

        /// <summary>
        /// Appends to filePath rather than overwriting it, and reads the reader to its end without
        /// closing it. Cells are written with no quoting or escaping, so a value containing the
        /// separator or a line break splits its row. The using declaration disposes the writer at
        /// method exit, including when an exception is thrown.
        /// </summary>
        public static String exportToCsvFile(SqlDataReader reader, String filePath, String separator, Boolean autoHeaders, int capacidad) {

            using StreamWriter writer = new StreamWriter(filePath, true, System.Text.Encoding.UTF8);

            // Zero or negative capacity falls back to a 16000-character buffer.
            if (capacidad <= 0) {
                capacidad = 16000;
            }
            var builder = new System.Text.StringBuilder(capacidad);
            int lastIndex = reader.FieldCount - 1;
            int i = 0;
            if (autoHeaders) {
                for (i = 0; i < reader.FieldCount; ++i) {
                    builder.Append(reader.GetName(i));
                    if (i < lastIndex) {
                        builder.Append(separator);
                    }
                }
                builder.AppendLine();
            }

            while (reader.Read()) {
                var firstCell = true;
                string row = "";
                for (i = 0; i < reader.FieldCount; ++i) {
                    if (!firstCell) {
                        row += (separator);
                    }
                    firstCell = false;
                    // DateTime cells are written as dd/MM/yyyy, dropping the time; other values
                    // use ToString, which gives an empty string for DBNull.
                    if (reader[i].GetType() == typeof(System.DateTime)) {
                        row += (((System.DateTime)reader[i]).ToString("dd/MM/yyyy"));
                    }
                    else {
                        row += (reader[i].ToString());
                    }
                }
                // The newline added by AppendLine is not counted, and a row longer than the
                // capacity is still appended to a fresh builder, which grows past it. Example with
                // capacidad 10: Length 6 plus a row of 4 gives 10, not less than 10, so the buffer
                // is written and the row starts a new one.
                if (builder.Length + row.Length < builder.Capacity) {
                    builder.Append(row);
                    builder.AppendLine();
                }
                else {
                    writer.Write(builder.ToString());
                    builder = new System.Text.StringBuilder(capacidad);//Crea un nuevo buffer
                    builder.Append(row);
                    builder.AppendLine();
                }
            }
            writer.Write(builder.ToString());
            writer.Flush();
            writer.Close();
            return filePath;
        }

        /// <summary>
        /// DataTable counterpart of the reader overload: appends to the file, writes no quotes or
        /// escapes, formats DateTime cells as dd/MM/yyyy and flushes its buffer by the same
        /// capacity test.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath, String separator, Boolean autoHeaders, int capacidad) {

            StreamWriter writer = new StreamWriter(filePath, true, System.Text.Encoding.UTF8);

            if (capacidad <= 0) {
                capacidad = 16000;
            }
            var builder = new System.Text.StringBuilder(capacidad);

            int lastIndex = table.Columns.Count - 1;
            int i = 0;
            if (autoHeaders) {
                foreach (DataColumn column in table.Columns) {
                    // Caption is used here instead of ColumnName; a DataColumn's Caption equals
                    // its ColumnName unless set separately.
                    builder.Append(column.Caption);
                    if (i < lastIndex) {
                        builder.Append(separator);
                    }
                    i++;
                }
                builder.AppendLine();
            }

            for (int j = 0; j < table.Rows.Count; j++) {
                DataRow row = table.Rows[j];
                var firstCell = true;
                string rowText = "";

                foreach (DataColumn column in table.Columns) {
                    if (!firstCell) {
                        rowText += (separator);
                    }
                    firstCell = false;
                    if (row[column] is System.DateTime fecha) {
                        rowText += fecha.ToString("dd/MM/yyyy");
                    }
                    else {
                        rowText += (row[column].ToString());
                    }
                }

                if (builder.Length + rowText.Length < builder.Capacity) {
                    builder.Append(rowText);
                    builder.AppendLine();
                }
                else {
                    writer.Write(builder.ToString());
                    builder = new System.Text.StringBuilder(capacidad);//Crea un nuevo buffer
                    builder.Append(rowText);
                    builder.AppendLine();
                }
            }
            writer.Write(builder.ToString());
            writer.Flush();
            writer.Close();
            return filePath;
        }

        /// <summary>
        /// Data cells are written unquoted with only semicolons turned into periods, while the
        /// generated header keeps quoted names.
        /// </summary>
        public static String exportToCsvFile(DataTable table, String filePath, String separator, string headers, Boolean autoHeaders, int dc) {

            StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
            string value;
            string sep = "";
            string csv = headers;
            if (csv == string.Empty & autoHeaders) {
                foreach (DataColumn column in table.Columns) {
                    //Add the Header row for CSV file.

                    csv += sep + "\"";
                    csv += column.ColumnName;
                    csv += "\"";
                    sep = separator;
                }
            }
            if (csv != string.Empty) {
                writer.WriteLine(csv);
            }

            //Add the Data rows.
            foreach (DataRow row in table.Rows) {
                sep = separator;
                csv = "";
                for (int i = 0; i < table.Columns.Count; i++) {
                    value = row[i].ToString().Replace(";", ".");
                    // The separator follows every cell, the last included, so cells a, b, c with a
                    // comma give a,b,c, as the line.
                    csv = csv + value + sep;
                }
                writer.WriteLine(csv);
            }
            writer.Close();
            return filePath;
        }


        /// <summary>
        /// Writes the rows of every table in ds in order into one overwritten file, with no header
        /// rows and nothing between tables. Cells are escaped as in the quoting overloads but never
        /// wrapped in quotes.
        /// </summary>
        public static String exportToCsvFile(DataSet ds, String filePath, String separator) {

            StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
            string value;
            foreach (DataTable table in ds.Tables) {
                foreach (DataRow row in table.Rows) {
                    string sep = "";
                    string csv = "";
                    for (int i = 0; i < table.Columns.Count; i++) {
                        csv += sep;
                        value = row[i].ToString().Replace(";", ".");
                        value = value.Replace("\"", "\"\"");
                        value = value.Replace("\r\n", "\n");
                        value = value.Replace("\n\r", "\n");
                        value = value.Replace("\r", "\n");
                        csv += value;
                        sep = separator;
                    }
                    writer.WriteLine(csv);
                }
            }
            writer.Close();
            return filePath;
        }
    }
}
