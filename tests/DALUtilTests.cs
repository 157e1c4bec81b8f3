using System.Configuration;
using de.ZentaVia.DALUtil;
using Xunit;

public class DALUtilTests
{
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
        DBUtil.CurrentProvider = DBUtil.CurrentConnString = "";
        Assert.Equal(standard.ProviderName, DBUtil.CurrentProvider);
        Assert.Equal(standard.ConnectionString, DBUtil.CurrentConnString);
    }
}
