using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using brarorio.dsl.bin;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.Dispatcher;
using brarorio.srv.dbcommon;
using Microsoft.CSharp.RuntimeBinder;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using ormlite;
using Xunit;
using Zingy.helpers;

namespace ZingySrv.Tests
{
    /// <summary>A connector as a plugin hands one in for an MQ environment entry.</summary>
    public class TestMqConnector : DSLConnector
    {
        public static TestMqConnector Instance() => new TestMqConnector();
        public override object CreateConnection(string connectionString) => new object();
    }

    public class LibraryTests
    {
        private static readonly string BinPath = Path.Combine(AppContext.BaseDirectory, "data", "zingy.dat");

        private static JToken RunEcho(DSLBaseActivity flow, string body)
        {
            var context = new DSLDataContext();
            context.SetValue("JSON", JObject.Parse(body), typeOfContext.DataGram);
            flow.Execute(context);
            return context.Output;
        }

        [Fact]
        public void BinLoadsAsJsonAndAsBase64Bson()
        {
            var json = BinContainer.Deserialize(BinPath);
            var bsonPath = Path.GetTempFileName();
            using (var ms = new MemoryStream())
            {
                using (var writer = new BsonDataWriter(ms))
                    JObject.Parse(File.ReadAllText(BinPath)).WriteTo(writer);
                File.WriteAllText(bsonPath, Convert.ToBase64String(ms.ToArray()));
            }
            BinContainer bson;
            try
            {
                BinContainer.IsBson = true;
                bson = BinContainer.Deserialize(bsonPath);
            }
            finally
            {
                BinContainer.IsBson = false;
            }

            foreach (var bin in new[] { json, bson })
            {
                Assert.Equal(new[] { "echo", "plugged", "tick" }, bin.FlowSet.Keys.OrderBy(k => k));
                Assert.IsType<DSLVar>(bin.FlowSet["echo"].GetItemByKey("copy"));
                Assert.Equal("{\"params\":{\"a\":1}}", RunEcho(bin.FlowSet["echo"], "{\"params\":{\"a\":1}}").ToString(Formatting.None));
            }
        }

        [Fact]
        public void PoppedFlowIsACopySharingNoStateAndPushReturnsIt()
        {
            var bin = BinContainer.Deserialize(BinPath);
            bin.InitPooling();
            var original = bin.FlowSet["echo"];
            var flow = bin.Pop("echo");

            Assert.NotSame(original, flow);
            Assert.Equal(RunEcho(original, "{\"params\":1}"), RunEcho(flow, "{\"params\":1}"), JToken.EqualityComparer);
            flow.GetItemByKey("copy").Properties["Mapping"].Values["p"].Values["To"].Value = "changed";
            Assert.Equal("params", original.GetItemByKey("copy").Properties["Mapping"].Values["p"].Values["To"].Value);
            Assert.NotSame(flow.GetItemByKey("copy"), bin.Pop("echo").GetItemByKey("copy"));

            bin.Push("echo", flow);
            Assert.Same(flow, bin.Pop("echo"));
        }

        [Fact]
        public void ResourcePoolKeepsAProcessesResourceUntilPushedToTheGlobalPool()
        {
            var bin = new BinContainer();
            int created = 0;
            ResourceCreate create = () => new object[] { ++created };

            var first = bin.ResourcePop("db", "p1", create);
            Assert.Same(first, bin.ResourcePop("db", "p1", create));
            var second = bin.ResourcePop("db", "p2", create);
            Assert.NotSame(first, second);
            Assert.Equal(2, created);
            Assert.Equal(2, bin.GlobalResourceCount()["processpool"]);

            bin.ResourcePush("p1");
            Assert.Equal(1, bin.GlobalResourceCount()["db"]);
            Assert.Same(first, bin.ResourcePop("db", "p3", create));
            Assert.Equal(0, bin.GlobalResourceCount()["db"]);

            var replacement = new object();
            bin.InvalidateLocalRes("db", "p3", replacement);
            Assert.Same(replacement, bin.ResourcePop("db", "p3", create));
            Assert.Equal(2, created);
        }

        [Fact]
        public void AppRefreshEnvironmentAppliesTheConfigFileAndPoolsMqConnections()
        {
            var bin = BinContainer.Deserialize(BinPath);
            bin.Environment["db"] = JObject.Parse("{'ConnectionString':'old','ProviderName':'MySqlConnector','table':[{'name':'host','value':'old'}]}");
            bin.Environment["mq"] = JObject.Parse("{'ConnectionType':'MQ','ConnectionString':'amqp://old','ProviderName':'TestMqConnector'}");
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "zingysrv.config.json"),
                "{'db':[{'host':'new'}],'mq':{'ConnectionString':'amqp://new','ProviderName':'TestMqConnector'}}".Replace('\'', '"'));
            var current = Directory.GetCurrentDirectory();
            var logs = new LogSink();
            bin.logger = logs;
            try
            {
                Directory.SetCurrentDirectory(folder);
                bin.AppRefreshEnvironment();
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }

            Assert.Equal("new", (string)bin.Environment["db"].SelectToken("table[0].value"));
            Assert.Equal("amqp://new", (string)bin.Environment["mq"]["ConnectionString"]);
            var counts = bin.GlobalResourceCount();
            Assert.Equal(10, counts["amqp://new"]);
            Assert.Equal(3, counts["mnpooling"]);
            // Connection strings, which hold credentials, are not logged.
            Assert.NotEmpty(logs.Messages);
            Assert.DoesNotContain(logs.Messages, m => m.Contains("amqp://"));
        }

        [Fact]
        public void ProviderFactoryIsFoundByAssemblyName()
        {
            Assert.Same(MySqlConnectorFactory.Instance, DBCommonProviderFactory.GetFactory("MySqlConnector"));
            Assert.Null(DBCommonProviderFactory.GetFactory("ormlite"));
        }

        [Fact]
        public void ConnectionPoolOpensItsMinimumAndReusesReturnedConnections()
        {
            // MySqlConnector drops the password from a connection's ConnectionString on Open.
            var connectionString = TestServices.MySql.Replace(";Persist Security Info=true", "");
            DBConnectionFactory.AddPool("MySqlConnector", connectionString, 1, 5);
            var first = (MySqlConnection)DBConnectionFactory.Get(connectionString);
            var second = (MySqlConnection)DBConnectionFactory.Get(connectionString);
            Assert.NotSame(first, second);
            Assert.Equal(ConnectionState.Open, first.State);
            Assert.Equal(ConnectionState.Open, second.State);

            DBConnectionFactory.Return(second);
            Assert.Same(second, DBConnectionFactory.Get(connectionString));
            // A connection that was closed before it came back is not handed out again.
            second.Close();
            DBConnectionFactory.Return(second);
            var third = (MySqlConnection)DBConnectionFactory.Get(connectionString);
            Assert.Equal(ConnectionState.Open, third.State);
            DBConnectionFactory.Return(first);
            DBConnectionFactory.Return(third);
        }

        [Fact]
        public void DataTableRowsReadAndWriteAsDynamicMembers()
        {
            var table = new DataTable();
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("port", typeof(int));
            table.Rows.Add("a", 1);
            table.Rows.Add("b", DBNull.Value);

            dynamic row = table.DynamicRow(0);
            Assert.Equal("a", row.name);
            row.port = 5;
            Assert.Equal(5, table.Rows[0]["port"]);
            Assert.Null(table.DynamicRows()[1].port);
            dynamic second = table.DynamicDataRows()[1];
            second.name = null;
            Assert.Equal(DBNull.Value, table.Rows[1]["name"]);
            Assert.Throws<RuntimeBinderException>(() => (object)row.missing);
        }
    }
}
