/*
 * Static helpers build provider-neutral ADO.NET connections, commands, adapters and readers
 * through DbProviderFactories. Provider and connection string live in two static fields shared by
 * every call. Each field is read lazily from configuration, or set earlier through SetDatabase or
 * the property setters. Each query helper opens its own connection with GetConnection and closes
 * it after use. GetReader instead hands the open connection to the returned reader.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Configuration;

namespace de.ZentaVia.DALUtil
{
    public class DBUtil
    {
        private static String _CurrentConnString = "";
        public static String CurrentConnString
        {
            get
            {
                // An empty string marks the value as not loaded yet, so assigning "" makes the
                // next read fetch it from configuration again.
                if (_CurrentConnString == "") _CurrentConnString = ConfigurationManager.ConnectionStrings["StandardVerbindung"].ConnectionString;
                return _CurrentConnString;
            }
            set { _CurrentConnString = value; }
        }

        private static String _CurrentProvider = "";
        public static String CurrentProvider
        {
            get
            {
                // Holds a provider invariant name, which DbProviderFactories.GetFactory resolves
                // in every factory-based method below.
                if (_CurrentProvider == "") _CurrentProvider = ConfigurationManager.ConnectionStrings["StandardVerbindung"].ProviderName;
                return _CurrentProvider;
            }
            set { _CurrentProvider = value; }
        }


        public enum Providers
        {
            MSSQL,
            ACCESS
        }

        public static void SetDatabase(Providers Provider, String ConnString)
        {
            switch (Provider)
            {
                // Sets the provider and the connection string together. An enum value outside
                // these two cases leaves both unchanged.
                case Providers.ACCESS: { CurrentProvider = "System.Data.OleDb"; CurrentConnString = ConnString; break; }
                case Providers.MSSQL: { CurrentProvider = "System.Data.SqlClient"; CurrentConnString = ConnString; break; }
            }
        }

        public static DbConnection GetConnection()
        {
            return GetConnection(CurrentConnString);
        }

        /// <summary>
        /// Reads a separate configuration entry for both provider and connection string and does
        /// not touch CurrentProvider or CurrentConnString.
        /// </summary>
        public static DbConnection GetConfiguredConnection()
        {
            DbProviderFactory fac = DbProviderFactories.GetFactory(ConfigurationManager.ConnectionStrings["WWWings"].ProviderName);
            DbConnection connection = fac.CreateConnection();
            connection.ConnectionString = ConfigurationManager.ConnectionStrings["WWWings"].ConnectionString;
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The connection comes back already open, and the caller must close it.
        /// </summary>
        public static DbConnection GetConnection(String CONNECTIONSTRING)
        {
            DbProviderFactory fac = DbProviderFactories.GetFactory(CurrentProvider);
            DbConnection connection = fac.CreateConnection();
            connection.ConnectionString = CONNECTIONSTRING;
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The factory follows CurrentProvider, so conn should come from the same provider.
        /// </summary>
        public static DbCommand GetCommand(string SQL, DbConnection conn)
        {
            DbProviderFactory fac = DbProviderFactories.GetFactory(CurrentProvider);
            DbCommand command = fac.CreateCommand();
            command.CommandText = SQL;
            command.Connection = conn;
            return command;
        }

        public static DbDataAdapter GetAdapter(String SQL, DbConnection conn)
        {
            // With a null conn a new connection is opened and attached to the command, while null
            // is still passed on. The adapter reaches the database only through its SelectCommand.
            return GetAdapter(GetCommand(SQL, conn ?? GetConnection()), conn);
        }

        /// <summary>
        /// The conn parameter is not used; the adapter gets its connection from command.
        /// </summary>
        public static DbDataAdapter GetAdapter(DbCommand command, DbConnection conn)
        {
            DbProviderFactory fac = DbProviderFactories.GetFactory(CurrentProvider);
            DbDataAdapter adapter = fac.CreateDataAdapter();
            adapter.SelectCommand = command;
            return adapter;
        }

        public static DbDataReader GetReader(String SQL)
        {
            DbConnection conn = GetConnection();
            DbCommand comm = GetCommand(SQL, conn);
            // CloseConnection ties the connection opened here to the reader, so closing the reader
            // also closes the connection.
            DbDataReader reader = comm.ExecuteReader(CommandBehavior.CloseConnection);
            return reader;
        }

        /// <summary>
        /// The builder has no adapter yet and needs its DataAdapter set before it can generate
        /// commands, as UpdateDS does.
        /// </summary>
        public static DbCommandBuilder GetCommandBuilder()
        {
            DbProviderFactory fac = DbProviderFactories.GetFactory(CurrentProvider);
            DbCommandBuilder builder = fac.CreateCommandBuilder();
            return builder;
        }
        public static DataSet GetDataSet(String SQL)
        {
            DbConnection conn = GetConnection();
            DbDataAdapter adapter = GetAdapter(SQL, conn);
            DataSet result = new DataSet();
            // Fill leaves an already open connection open, hence the explicit Close.
            adapter.Fill(result);
            conn.Close();
            return result;   
        }

        public static long Execute(string SQL)
        {
            Console.WriteLine("DBUtil.Execute: " + SQL);
            DbConnection conn = GetConnection();
            DbCommand comm = GetCommand(SQL, conn);
            long rows;
            // ExecuteNonQuery's int is widened to long, and the finally closes the connection even
            // when the statement throws.
            try { rows = comm.ExecuteNonQuery(); }
            finally { conn.Close(); }
            return rows;
        }

        public static long ClearTable(string table)
        {
            // Deletes every row of the named table and returns the affected-row count from
            // Execute.
            String SQL = "delete from " + table;
            return Execute(SQL);
        }

        public static void UpdateDS(DataSet ds, string SQL)
        {
            DbDataAdapter adapter = GetAdapter(SQL, GetConnection());
            DbCommandBuilder cmdB = GetCommandBuilder();
            // Linking the builder lets the adapter derive insert, update and delete statements
            // from the SELECT when Update runs.
            cmdB.DataAdapter = adapter;
            adapter.Update(ds);
            // The connection opened for the adapter is reached through its SelectCommand because
            // no local holds it.
            adapter.SelectCommand.Connection.Close();
        }

        public static long Count(string SQL)
        {
            DbConnection conn = GetConnection();
            DbCommand comm = GetCommand(SQL, conn);
            object ergebnis = comm.ExecuteScalar();
            conn.Close();
            // ExecuteScalar returns the first column of the first row. For "select count(*) ..."
            // giving 7, this returns 7L, and an empty result (null) converts to 0.
            return Convert.ToInt64(ergebnis);
        }

        public static object GetValue(IDataReader dr, String Spalte)
        {
            object result = null;
            // Returns null for a database NULL so callers can test with == null.
            if (dr[Spalte] != DBNull.Value) result = dr[Spalte];
            return result;
        }
    }//End of CLASS DBUtil
}
