/*
 * Static wrappers over SqlClient that build a SqlCommand from a query, optional transaction,
 * timeout and parameters, open the connection if it is Closed, and run it as a DataTable, DataSet,
 * reader, non-query or scalar. A timeout below zero leaves the command's default timeout; zero or
 * more replaces it. The connection is left open after every call, so the caller closes it with
 * Close, and a returned reader must also be closed by the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace EVDANO.CLib.Data {
    public class CSql {
        /// <summary>
        /// Null entries in parameters are skipped, so callers can pass optional parameters as null;
        /// the same command is returned to allow chaining.
        /// </summary>
        public static SqlCommand AgregaParametros(SqlCommand command, params SqlParameter[] parameters) {
            foreach (SqlParameter parameter in parameters) {
                if (parameter != null){
                    command.Parameters.Add(parameter);
                }
            }
            return command;
        }

        /// <summary>
        /// A connection in any state other than Closed is left as it is, so an already open one is
        /// reused without a second Open.
        /// </summary>
        public static void OpenConnection(SqlConnection connection) {
            if (connection == null) {
                throw new Exception("Undefined database connection");
            }
            if (connection.State == ConnectionState.Closed) {
                connection.Open();
            }
        }

        public static void Close(SqlConnection connection) {
            if (connection == null || connection.State == ConnectionState.Closed) {
                return;
            }
            connection.Close();
        }

        /// <summary>
        /// Closes the connection the command uses; a null command or a null connection is ignored.
        /// </summary>
        public static void Close(SqlCommand command) {
            if (command == null) {
                return;
            }
            Close(command.Connection);
        }


        /// <summary>
        /// Opening before Fill means the adapter finds the connection open and leaves it open, so
        /// several calls can share one connection and one transaction.
        /// </summary>
        public static DataTable Select(SqlCommand command) {
            OpenConnection(command.Connection);

            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataTable table = new DataTable();
            adapter.Fill(table);

            return table;
        }

        public static DataTable Select(SqlConnection connection, string query, CommandType commandType, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            SqlCommand command = new SqlCommand(query, connection, tran);
            command.CommandType = commandType;

            // Negative timeouts, such as the -1 passed by the shorter overloads, keep the
            // command's default; a timeout of 0 means no limit for SqlCommand.
            if (timeout >= 0) {
                command.CommandTimeout = timeout;
            }

            foreach (SqlParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            return Select(command);
        }

        public static DataTable Select(SqlConnection connection, string query, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            return Select(connection, query, CommandType.Text, tran, timeout, parameters);
        }

        public static DataTable Select(SqlConnection connection, string query, SqlTransaction tran, params SqlParameter[] parameters) {
            return Select(connection, query, tran, -1, parameters);
        }

        public static DataTable Select(SqlConnection connection, string query, params SqlParameter[] parameters) {
            return Select(connection, query, null, parameters);
        }



        /// <summary>
        /// Fills a DataSet, so a query returning several result sets yields one table per result
        /// set, in order.
        /// </summary>
        public static DataSet SelectSet(SqlCommand command) {
            OpenConnection(command.Connection);

            SqlDataAdapter adapter = new SqlDataAdapter(command);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);

            return dataSet;
        }

        public static DataSet SelectSet(SqlConnection connection, string query, CommandType commandType, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            SqlCommand command = new SqlCommand(query, connection, tran);
            command.CommandType = commandType;

            if (timeout >= 0) {
                command.CommandTimeout = timeout;
            }

            foreach (SqlParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            return SelectSet(command);
        }

        public static DataSet SelectSet(SqlConnection connection, string query, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            return SelectSet(connection, query, CommandType.Text, tran, timeout, parameters);
        }

        public static DataSet SelectSet(SqlConnection connection, string query, SqlTransaction tran, params SqlParameter[] parameters) {
            return SelectSet(connection, query, tran, -1, parameters);
        }




        /// <summary>
        /// The reader keeps the connection busy and open; it has to be closed before the connection
        /// runs another command unless multiple active result sets are enabled.
        /// </summary>
        public static SqlDataReader Reader(SqlCommand command) {
            OpenConnection(command.Connection);
            return command.ExecuteReader();
        }

        public static SqlDataReader Reader(SqlConnection connection, string query, int timeout, params SqlParameter[] parameters) {
            SqlCommand command = new SqlCommand(query, connection);

            if (timeout >= 0) {
                command.CommandTimeout = timeout;
            }

            foreach (SqlParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            return Reader(command);
        }

        public static SqlDataReader Reader(SqlConnection connection, string query, params SqlParameter[] parameters) {
            return Reader(connection, query, -1, parameters);
        }



        public static void Execute(SqlCommand command) {
            OpenConnection(command.Connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// After ExecuteNonQuery, every Output or InputOutput parameter is copied into a dictionary
        /// keyed by parameter name. The result is null, not empty, when no such parameter exists,
        /// so callers must check for null before reading it.
        /// </summary>
        public static Dictionary<string, object> Execute(SqlConnection connection, string query, CommandType commandType, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            SqlCommand command = new SqlCommand(query, connection, tran);

            command.CommandType = commandType;

            if (timeout >= 0) {
                command.CommandTimeout = timeout;
            }

            foreach (SqlParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            Execute(command);

            Dictionary<string, object> output = null;
            foreach (SqlParameter parameter in command.Parameters) {
                if (parameter.Direction == ParameterDirection.Output || parameter.Direction == ParameterDirection.InputOutput) {
                    if (output == null) {
                        output = new Dictionary<string, object>();
                    }
                    output.Add(parameter.ParameterName, parameter.Value);
                }
            }

            return output;
        }

        /// <summary>
        /// Runs plain text with no transaction and the default timeout, discarding any output
        /// parameter values.
        /// </summary>
        public static void Execute(SqlConnection connection, string query, params SqlParameter[] parameters) {
            Execute(connection, query, CommandType.Text, null, -1, parameters);
        }



        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// </summary>
        public static object ExecuteScalar(SqlCommand command) {
            OpenConnection(command.Connection);

            return command.ExecuteScalar();
        }

        /// <summary>
        /// CommandType is not set here, so the query runs as plain text.
        /// </summary>
        public static object ExecuteScalar(SqlConnection connection, string query, SqlTransaction tran, int timeout, params SqlParameter[] parameters) {
            SqlCommand command = new SqlCommand(query, connection, tran);

            if (timeout >= 0) {
                command.CommandTimeout = timeout;
            }

            foreach (SqlParameter parameter in parameters) {
                command.Parameters.Add(parameter);
            }

            return ExecuteScalar(command);
        }
    } //class
} //namespace
