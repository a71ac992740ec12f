/*
 * Small static helpers over ODBC: OpenConnection throws on a null connection and opens it only
 * when Closed, and the Select overloads build a command, attach parameters, open the connection
 * and fill a new DataTable. Because the connection is already open when Fill runs, the adapter
 * leaves it open afterwards, so callers end with Close, which ignores null or already closed
 * connections.
 */
using System;
using System.Data.Odbc;
using System.Data;

namespace EVDANO.CLib.Data {
    public class COdbc {
        public static void OpenConnection(OdbcConnection connection) {
            if (connection == null) {
                throw new Exception("Undefined database connection");
            }
            if (connection.State == ConnectionState.Closed) {
                connection.Open();
            }
        }

        public static DataTable Select(OdbcCommand command) {
            OpenConnection(command.Connection);

            OdbcDataAdapter adapter = new OdbcDataAdapter(command);
            DataTable table = new DataTable();
            adapter.Fill(table);

            return table;
        }

        public static DataTable Select(OdbcConnection connection, string query, OdbcTransaction tran, params OdbcParameter[] parameters) {
            OdbcCommand command = new OdbcCommand(query, connection, tran);

            // Parameters are added in the order given, which matters because ODBC binds them by
            // position to the ? markers in the query.
            foreach (OdbcParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            return Select(command);
        }

        public static DataTable Select(OdbcConnection connection, string query, params OdbcParameter[] parameters) {
            return Select(connection, query, null, parameters);
        }

        public static void Close(OdbcConnection connection) {
            if (connection == null) {
                return;
            }
            if (connection.State == ConnectionState.Closed) {
                return;
            }
            connection.Close();
        }
    }
}
