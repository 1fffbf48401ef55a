using System;
using System.Data;
using System.Data.SqlClient;

namespace SuperSocket.ClientEngine
{
    /// <summary>
    /// Every method except ExecuteReader opens its own connection and closes it before returning.
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// The caller's connection string from the SQLHELPER_CONNECTION_STRING environment variable,
        /// else the built-in one.
        /// </summary>
        public static string GetSqlConnectionString()
        {
            return Environment.GetEnvironmentVariable("SQLHELPER_CONNECTION_STRING") ?? "Data Source=203.0.113.10,1344; User ID=sa;Password=<password>;Initial Catalog=pigFarmSteward;";
        }

        //Execute the SQL statement of no return value
        public static int ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection myConn = new SqlConnection(GetSqlConnectionString()))
            {
                using (SqlCommand myCmd = myConn.CreateCommand())
                {
                    myConn.Open();
                    myCmd.CommandText = sql;
                    // A SqlParameter can belong to only one command, so passing the same instances
                    // to a second call throws.
                    myCmd.Parameters.AddRange(parameters);
                    // Returns the affected row count, or -1 for statements that report none.
                    return myCmd.ExecuteNonQuery();
                }
            }
        }

        //Execute the read single value SQL query statement
        public static object ExecuteScalar(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection myConn = new SqlConnection(GetSqlConnectionString()))
            {
                using (SqlCommand myCmd = myConn.CreateCommand())
                {
                    myConn.Open();
                    myCmd.CommandText = sql;
                    myCmd.Parameters.AddRange(parameters);
                    // Null when the query yields no rows; DBNull.Value when the first cell is SQL
                    // NULL.
                    return myCmd.ExecuteScalar();
                }
            }
        }

        //Execute the read multiple rows and columns SQL query statement
        public static DataTable ExecuteDataTable(string sql, params SqlParameter[] parameters)
        {
            // Fill opens and closes the connection itself, so no explicit Open is needed.
            using (SqlDataAdapter myAdapter = new SqlDataAdapter(sql, GetSqlConnectionString()))
            {
                DataTable dtb = new DataTable();
                myAdapter.SelectCommand.Parameters.AddRange(parameters);
                myAdapter.Fill(dtb);//Fill DataTable
                return dtb;
            }
        }

        /// <summary>
        /// The caller must dispose the returned reader, because that is what closes the connection.
        /// </summary>
        public static SqlDataReader ExecuteReader(string sqlText, params SqlParameter[] parameters)
        {
            SqlConnection cnn = new SqlConnection(GetSqlConnectionString());
            SqlCommand cmd = cnn.CreateCommand();
            try
            {
                cnn.Open();
                cmd.CommandText = sqlText;
                cmd.Parameters.AddRange(parameters);
                // CloseConnection ties the connection's lifetime to the reader, since cnn cannot be
                // disposed here while rows are unread.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                cmd.Dispose();
                cnn.Dispose();
                throw;
            }
        }
    }
}
