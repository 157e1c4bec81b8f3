/*
 * SQL Server-only helpers use SqlClient types directly and read the connection string from
 * DBConfig on every call. Each method opens its own SqlConnection and closes it before returning,
 * except GetReader, whose reader owns the connection. GetDataTable and GetColumn build on
 * GetDataSet. DeclareQueryNotfication registers a query notification and returns the SqlDependency
 * for the caller to watch.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;

namespace de.ZentaVia.DALUtil
{
    public class SQLUtil
    {
        /// <summary>
        /// loads a reader with sqlConnection.
        /// dont forget to close it. (reader.close())
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static SqlDataReader GetReader(string SQL)
        {
            SqlConnection connection = new SqlConnection(DBConfig.CONN_MSSQL);
            connection.Open();
            SqlCommand command = connection.CreateCommand();
            command.CommandText = SQL;
            // The connection closes only when the caller closes the reader.
            SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
            return reader;
        }

        public static DataTable GetDataTable(string SQL)
        {
            DataSet result = GetDataSet(SQL);
            // Only the first result table is returned.
            return result.Tables[0];
        }

        public static string[] GetColumn(string SQL)
        {
            DataTable result = GetDataSet(SQL).Tables[0];
            string[] stResult = new string[result.Rows.Count];
            for (int i = 0; i < result.Rows.Count; ++i)
            {
                // Takes the first column of each row as text. Three rows give a three-element
                // array, and a NULL cell becomes an empty string.
                stResult[i] = result.Rows[i].ItemArray[0].ToString();
            }
            return stResult;
        }

        public static DataSet GetDataSet(string SQL)
        {
            SqlConnection conn = new SqlConnection(DBConfig.CONN_MSSQL);
            conn.Open();
            SqlCommand comm = new SqlCommand(SQL, conn);
            SqlDataAdapter sda = new SqlDataAdapter(comm);
            DataSet result = new DataSet();
            sda.Fill(result);
            // The adapter does not close a connection it found open, so it is closed here.
            conn.Close();

            DataTable tableResult = result.Tables[0];
            return result;
        }
        public static long Execute(string SQL)
        {
            SqlConnection conn = new SqlConnection(DBConfig.CONN_MSSQL);
            conn.Open();
            SqlCommand comm = conn.CreateCommand();
            comm.CommandText = SQL;
            long rows;
            try { rows = comm.ExecuteNonQuery(); }
            finally { conn.Close(); }
            return rows;
        }

        public static void UpdateDS(DataSet ds, string sql)
        {
            SqlConnection conn = new SqlConnection(DBConfig.CONN_MSSQL);
            conn.Open();
            SqlCommand comm = new SqlCommand(sql, conn);
            SqlDataAdapter sda = new SqlDataAdapter(comm);
            // Constructing the builder on sda is enough; it supplies the insert, update and delete
            // commands during Update.
            SqlCommandBuilder sCmdBuilder = new SqlCommandBuilder(sda);
            sda.Update(ds);
            conn.Close();
        }

        public static long Count(string SQL)
        {
            SqlConnection conn = new SqlConnection(DBConfig.CONN_MSSQL);
            conn.Open();
            SqlCommand comm = conn.CreateCommand();
            comm.CommandText = SQL;
            object result = comm.ExecuteScalar();
            conn.Close();
            // Like DBUtil.Count: a null scalar becomes 0, and a count of 12 becomes 12L.
            return Convert.ToInt64(result);
        }

        /// <summary>
        /// Set up notification
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static SqlDependency DeclareQueryNotfication(string SQL)
        {
            SqlConnection conn = new SqlConnection(DBConfig.CONN_MSSQL);
            conn.Open();
            SqlCommand comm = new SqlCommand(SQL, conn);
            // The dependency must be bound to the command before it executes, or no subscription
            // is made.
            SqlDependency dep = new SqlDependency(comm);
            // Starts the notification listener for this connection string, which must run before
            // changes can be reported. Repeating it on later calls is harmless.
            SqlDependency.Start(conn.ConnectionString);
            Console.WriteLine("SQLUtil.Dependency: " + SQL);
            // The query has to be executed for the subscription to register; the reader is
            // closed at once.
            comm.ExecuteReader(CommandBehavior.CloseConnection).Close();
            // The caller attaches an OnChange handler to the returned dependency.
            return dep;
        }
    }//End of SQLUtil

    public class DBConfig
    {
        public static string CONN_MSSQL
        {
            get
            {
                // The configuration entry must exist. Only an empty value reaches the built-in
                // fallback below.
                string result  = ConfigurationManager.ConnectionStrings["CS_WWWings"].ConnectionString;
                if (result == "") result = "Data Source=dbserver.example;Initial Catalog=WorldWideWings;Persist Security Info=True;User ID=sa;Password=<password>";
                return result;
            }
        }
    }//End of DBConfig

}
