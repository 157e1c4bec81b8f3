// Goes through DALUtil's jobs against the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1,1433.
using System;
using System.Data;
using System.Threading;
using de.ZentaVia.DALUtil;

/// <summary>
/// Prints one line per row, the title and the row's values joined by " | "; an empty table prints
/// nothing.
/// </summary>
class Program
{
    static void Print(string title, DataTable table)
    {
        foreach (DataRow row in table.Rows) Console.WriteLine(title + ": " + string.Join(" | ", row.ItemArray));
    }

    static void Main()
    {
        SQLUtil.Execute("create table Flug (ID integer primary key, Ziel text, Preis real)");
        // Row 2 has a NULL Ziel, which the reader loop below prints as NULL because GetValue gives
        // null for it.
        Console.WriteLine("Inserted: " + DBUtil.Execute("insert into Flug values (1, 'Rom', 99.5), (2, NULL, 120), (3, 'Oslo', 80)"));
        // Prices 99.5 and 120 are above 90, so this prints Count: 3, over 90: 2.
        Console.WriteLine("Count: " + DBUtil.Count("select count(*) from Flug") + ", over 90: " + SQLUtil.Count("select count(*) from Flug where Preis > 90"));
        Console.WriteLine("GetConfiguredConnection: " + DBUtil.GetConfiguredConnection().State);
        IDataReader reader = DBUtil.GetReader("select * from Flug");
        while (reader.Read()) Console.WriteLine("GetReader: " + DBUtil.GetValue(reader, "ID") + " | " + (DBUtil.GetValue(reader, "Ziel") ?? "NULL"));
        Print("GetDataSet", DBUtil.GetDataSet("select * from Flug").Tables[0]);
        Print("GetDataTable", SQLUtil.GetDataTable("select ID, Preis from Flug"));
        Console.WriteLine("GetColumn: " + string.Join(", ", SQLUtil.GetColumn("select Ziel from Flug")));

        var notified = new ManualResetEvent(false);
        // The handler is attached before UpdateDS changes the table, and setting the event lets
        // the main thread go on once the notification arrives.
        SQLUtil.DeclareQueryNotfication("select ID, Ziel from Flug").OnChange += (sender, e) =>
        {
            Console.WriteLine("Notification: " + e.Type + ", " + e.Source + ", " + e.Info);
            notified.Set();
        };
        DataSet ds = SQLUtil.GetDataSet("select * from Flug");
        DataRowCollection rows = ds.Tables[0].Rows;
        rows[0]["Preis"] = 89.5;
        rows[1].Delete();
        rows.Add(4, "Paris", 150);
        SQLUtil.UpdateDS(ds, "select * from Flug");
        // After five seconds without a notification WaitOne gives false, and the program goes on
        // either way.
        notified.WaitOne(5000);
        Print("SQLUtil.UpdateDS", SQLUtil.GetDataTable("select * from Flug"));

        ds = DBUtil.GetDataSet("select * from Flug");
        rows = ds.Tables[0].Rows;
        // If rows come back in ID order they are now 1, 3 and 4, so this renames ID 1, the next
        // line deletes ID 4, and ClearTable then deletes 3 rows.
        rows[0]["Ziel"] = "Neapel";
        rows[2].Delete();
        rows.Add(5, "Wien", 70);
        DBUtil.UpdateDS(ds, "select * from Flug");
        Print("DBUtil.UpdateDS", SQLUtil.GetDataTable("select * from Flug"));
        Console.WriteLine("ClearTable: " + DBUtil.ClearTable("Flug") + " rows deleted");
    }
}
