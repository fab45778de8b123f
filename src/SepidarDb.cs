/*
 * Connects to a SQL Server with a SQL login or with Windows authentication, and finds the
 * accounting databases on it. LocalInstances reads instance names from the registry. Info lists
 * the databases through master, then opens each one in turn and keeps those where it can read a
 * version and a voucher count.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace IxvoZo;

public class SepidarDb(string server, string? user, string? password)
{
    /// The instances that SQL Server's setup lists; MSSQLSERVER is the default one.
    public static List<string> LocalInstances()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        // A named instance such as SQLEXPRESS becomes .\SQLEXPRESS, and with no registry key the
        // list is empty.
        return k?.GetValueNames().Select(n => n == "MSSQLSERVER" ? "." : @".\" + n).ToList() ?? [];
    }

    private SqlConnection Open(string db)
    {
        var b = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = db, Encrypt = false };
        // A null user picks Windows authentication; a user with a null password gets an empty
        // password.
        if (user is null) b.IntegratedSecurity = true;
        else { b.UserID = user; b.Password = password ?? ""; }
        var c = new SqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    /// The databases that hold the accounting software's version and voucher tables.
    public JsonObject Info()
    {
        var names = new List<string>();
        using (var c = Open("master"))
        using (var r = new SqlCommand("SELECT name FROM sys.databases", c).ExecuteReader())
            while (r.Read()) names.Add(r.GetString(0));
        var dbs = new JsonArray();
        foreach (var n in names)
        {
            try
            {
                using var c = Open(n);
                using var r = new SqlCommand(
                    "SELECT (SELECT MAX(Version) FROM FMK.Version), (SELECT COUNT(*) FROM ACC.Voucher)", c).ExecuteReader();
                // Both subqueries always yield one row, so Read finds it. An empty version table
                // gives NULL, and Convert.ToInt64 of DBNull throws, which drops that database too.
                r.Read();
                dbs.Add(new JsonObject
                {
                    ["name"] = n,
                    ["sepidarVersion"] = Convert.ToInt64(r[0]),
                    ["vouchers"] = Convert.ToInt64(r[1])
                });
            }
            // A database where the query fails is not the accounting software's.
            catch (Exception) { }
        }
        return new JsonObject { ["databases"] = dbs };
    }
}
