using System;
using System.Data.Common;
using System.IO;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

// Tests share static state of the code under test (BinContainer.IsBson, the current directory,
// ormlite's cached connections), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZingySrv.Tests
{
    /// <summary>
    /// Where the services that tests/services.sh starts are: data/services.json.
    /// </summary>
    public static class TestServices
    {
        public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "services.json")));
        public static string MySql => (string)Settings["mysql"];

        /// <summary>Registers MySqlConnector by name, as a caller of ormlite and CUser does, and runs the SQL.</summary>
        public static object Sql(string sql)
        {
            DbProviderFactories.RegisterFactory("MySqlConnector", MySqlConnectorFactory.Instance);
            using var cn = new MySqlConnection(MySql);
            cn.Open();
            using var cmd = new MySqlCommand(sql, cn);
            return cmd.ExecuteScalar();
        }
    }
}
