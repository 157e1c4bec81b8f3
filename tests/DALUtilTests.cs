/*
 * Runs DBUtil and SQLUtil against the in-process SqlServer on port 14330, started once by the
 * static constructor, and asserts on what comes back. Each test that touches rows makes its own
 * table through Table() and works only on that, because all connections share one database. The
 * settings test ends by clearing provider and connection string, so the tests after it see the
 * fallback values again.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using de.ZentaVia.DALUtil;
using Xunit;

// One class, so that no two tests run at once: DBUtil's settings are static.
public class DALUtilTests
{
    /// <summary>
    /// Suffix counter for table names; Interlocked keeps each name unique even if Table() is called
    /// from two threads.
    /// </summary>
    static int tables;

    static DALUtilTests()
    {
        // Runs once, before the first test uses the class, so the server is listening before any
        // connection is opened.
        SqlServer.Start(14330);
    }

    // A new table with the rows (1, 'Rom', 99.5) and (2, NULL, 10).
    static string Table()
    {
        string name = "Flug" + Interlocked.Increment(ref tables);
        SQLUtil.Execute("create table " + name + " (ID integer primary key, Ziel text, Preis real)");
        SQLUtil.Execute("insert into " + name + " values (1, 'Rom', 99.5), (2, NULL, 10)");
        return name;
    }

    [Fact]
    public void SetDatabaseSwitchesProviderAndEmptyFallsBackToStandardVerbindung()
    {
        var standard = ConfigurationManager.ConnectionStrings["StandardVerbindung"];
        DBUtil.SetDatabase(DBUtil.Providers.ACCESS, "Data Source=flug.mdb");
        Assert.Equal("System.Data.OleDb", DBUtil.CurrentProvider);
        Assert.Equal("Data Source=flug.mdb", DBUtil.CurrentConnString);
        DBUtil.SetDatabase(DBUtil.Providers.MSSQL, "Data Source=other");
        Assert.Equal("System.Data.SqlClient", DBUtil.CurrentProvider);
        Assert.Equal("Data Source=other", DBUtil.CurrentConnString);
        // Setting both to empty makes the getters fall back to the StandardVerbindung entry, and
        // also undoes the ACCESS and MSSQL settings for the tests that follow.
        DBUtil.CurrentProvider = DBUtil.CurrentConnString = "";
        Assert.Equal(standard.ProviderName, DBUtil.CurrentProvider);
        Assert.Equal(standard.ConnectionString, DBUtil.CurrentConnString);
    }

    [Fact]
    public void ConnectionsOpen()
    {
        using (var conn = DBUtil.GetConnection()) Assert.Equal(ConnectionState.Open, conn.State);
        Assert.Equal(ConnectionState.Open, DBUtil.GetConnection("Data Source=127.0.0.1,14330").State);
        Assert.Equal(ConnectionState.Open, DBUtil.GetConfiguredConnection().State);
    }

    [Fact]
    public void GetReaderAndGetValueGiveColumnsAndNullForDBNull()
    {
        string t = Table();
        IDataReader reader = DBUtil.GetReader("select * from " + t + " where ID = 2");
        Assert.True(reader.Read());
        // Row 2's NULL Ziel comes back as null, not DBNull.Value, and its Preis comes back as the
        // double 10.
        Assert.Null(DBUtil.GetValue(reader, "Ziel"));
        Assert.Equal(10.0, DBUtil.GetValue(reader, "Preis"));
        reader.Close();
        SqlDataReader sqlReader = SQLUtil.GetReader("select Ziel from " + t + " order by ID");
        Assert.True(sqlReader.Read());
        Assert.Equal("Rom", sqlReader.GetString(0));
        sqlReader.Close();
        Assert.Equal(2, SQLUtil.Count("select count(*) from " + t));
    }

    [Fact]
    public void GetDataSetGetDataTableAndGetColumnFill()
    {
        string t = Table();
        Assert.Equal(99.5, DBUtil.GetDataSet("select * from " + t + " order by ID").Tables[0].Rows[0]["Preis"]);
        Assert.Equal("Rom", SQLUtil.GetDataTable("select Ziel from " + t + " order by ID").Rows[0][0]);
        // An update returns no result set, so the DataSet has no table and Tables[0] throws.
        Assert.Throws<IndexOutOfRangeException>(() => SQLUtil.GetDataSet("update " + t + " set Preis = 1"));
        // GetColumn takes only the first column, and gives the NULL Ziel of row 2 as an empty
        // string.
        Assert.Equal(new[] { "Rom", "" }, SQLUtil.GetColumn("select Ziel, ID from " + t + " order by ID"));
    }

    [Fact]
    public void DBUtilExecuteClearTableAndCount()
    {
        string t = Table();
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(1, DBUtil.Execute("update " + t + " set Preis = 5 where ID = 1"));
        // DBUtil.Execute writes its statement to the console, which SetOut above captured.
        Assert.Equal("DBUtil.Execute: update " + t + " set Preis = 5 where ID = 1", output.ToString().Trim());
        // After the update the prices are 5 and 10, so the sum is 15.
        Assert.Equal(15, DBUtil.Count("select sum(Preis) from " + t));
        Assert.Equal(2, DBUtil.ClearTable(t));
        // The sum over an empty table is NULL, which Count cannot cast, so it throws.
        Assert.Throws<InvalidCastException>(() => DBUtil.Count("select sum(Preis) from " + t));
    }

    [Fact]
    public void SQLUtilExecuteAndCount()
    {
        string t = Table();
        Assert.Equal(2, SQLUtil.Execute("delete from " + t));
        Assert.Equal(0, SQLUtil.Count("select count(*) from " + t));
        // The database's error text, here SQLite's, reaches the caller as the SqlException
        // message.
        Assert.Contains("no such table", Assert.Throws<SqlException>(() => SQLUtil.Execute("delete from Nowhere")).Message);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UpdateDSWritesChangedAddedAndDeletedRows(bool sqlUtil)
    {
        string t = Table(), sql = "select * from " + t;
        DataSet ds = sqlUtil ? SQLUtil.GetDataSet(sql) : DBUtil.GetDataSet(sql);
        DataRowCollection rows = ds.Tables[0].Rows;
        rows[0]["Ziel"] = "Paris";
        rows[1].Delete();
        rows.Add(3, "Oslo", 5.5);
        // Both libraries get the same three edits: ID 1 renamed, ID 2 deleted and ID 3 added,
        // which leaves Paris and Oslo in ID order.
        if (sqlUtil) SQLUtil.UpdateDS(ds, sql); else DBUtil.UpdateDS(ds, sql);
        Assert.Equal(new[] { "Paris", "Oslo" }, SQLUtil.GetColumn("select Ziel from " + t + " order by ID"));
    }

    [Fact]
    public void DeclareQueryNotficationFiresOnChangeOfItsTableOnly()
    {
        string t = Table(), other = Table();
        SqlNotificationEventArgs change = null;
        var fired = new ManualResetEvent(false);
        SqlDependency dependency = SQLUtil.DeclareQueryNotfication("select ID, Ziel from " + t);
        dependency.OnChange += (sender, e) => { change = e; fired.Set(); };
        // A change to another table must not fire within a second, while the insert into the
        // watched table must fire within five seconds.
        SQLUtil.Execute("insert into " + other + " values (3, 'Oslo', 1)");
        Assert.False(fired.WaitOne(1000));
        SQLUtil.Execute("insert into " + t + " values (3, 'Oslo', 1)");
        Assert.True(fired.WaitOne(5000));
        Assert.Equal(SqlNotificationInfo.Insert, change.Info);
        Assert.Equal(SqlNotificationSource.Data, change.Source);
        Assert.Equal(SqlNotificationType.Change, change.Type);
    }
}
