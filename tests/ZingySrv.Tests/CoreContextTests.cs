using brarorio.dsl.bin;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.DSLComponents;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zingy.helpers;

namespace ZingySrv.Tests
{
    public class CoreContextTests
    {
        [Fact]
        public void SetValueAndGetValueWalkDottedPathsPerStore()
        {
            var ctx = new DSLDataContext();
            ctx.SetValue("a.b", 1);
            ctx.SetValue("a.b", 2, typeOfContext.Env);
            ctx.SetValue("x.list[]", "first", typeOfContext.Output);
            ctx.SetValue("x.list[]", "second", typeOfContext.Output);
            ctx.SetValue("d", new JObject { ["k"] = "v" }, typeOfContext.DataGram);

            Assert.Equal(1, ((JValue)ctx.GetValue("a.b")).Value<int>());
            Assert.Equal(2, ((JValue)ctx.GetValue("a.b", typeOfContext.EnvContext)).Value<int>());
            Assert.Equal(new JArray("first", "second"), (JToken)ctx.GetValue("x.list", typeOfContext.Result), JToken.EqualityComparer);
            Assert.Equal("v", (string)((JToken)ctx.GetValue("d", typeOfContext.DataGram))["k"]);
            Assert.Null(ctx.GetValue("a.b.c"));
            Assert.Null(ctx.GetValue("a.missing", typeOfContext.Output));
            // A path through a value that is not an object is refused, not written elsewhere.
            Assert.Throws<System.Exception>(() => ctx.SetValue("a.b.c", 3));
        }

        [Fact]
        public void InitDataGrammReadsTheBodyAndTheForm()
        {
            var http = new Microsoft.AspNetCore.Http.DefaultHttpContext();
            http.Request.ContentType = "application/x-www-form-urlencoded";
            http.Request.Body = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("a=1"));
            var ctx = new DSLDataContext { httpContext = http };
            ctx.initDataGramm();
            Assert.Equal("a=1", (string)ctx.DataGramm.Body);
            Assert.Equal("1", (string)((JToken)ctx.DataGramm.Form).Single()["Value"][0]);
        }

        [Fact]
        public void GetJTokenPicksTheStoreByKeywordAndCountsWithLength()
        {
            var ctx = new DSLDataContext();
            ctx.SetValue("items", new JArray(1, 2, 3), typeOfContext.Env);
            ctx.SetValue("name", "local");
            ctx.SetValue("name", "out", typeOfContext.Output);

            Assert.Equal("local", (string)ctx.GetJToken("$.name"));
            Assert.Equal("out", (string)ctx.GetJToken("$.Output.name"));
            Assert.Equal(3L, (long)ctx.GetJToken("length($.Env.items[*])"));
            Assert.Equal(new JArray(1, 2, 3), new JArray(ctx.GetJList("$.Environment.items[*]")), JToken.EqualityComparer);
            Assert.Equal(0L, (long)ctx.GetJToken("length($.Local.nothing[*])"));
            Assert.Null(ctx.GetJToken("$.nothing"));
            Assert.Equal(string.Empty, ctx.GetJValue("$.nothing"));
        }

        [Fact]
        public void TrySetValueCreatesObjectsAndOverwritesLeaves()
        {
            var dest = new JObject { ["a"] = 5 };
            mnAssignValue.TrySetValue(dest, "b.c.d", "x");
            mnAssignValue.TrySetValue(dest, "a", 6);
            mnAssignValue.TrySetValue(dest, "a.e", 7);

            Assert.Equal("x", (string)dest.SelectToken("b.c.d"));
            Assert.Equal(7, (int)dest.SelectToken("a.e"));
            Assert.Null(dest["e"]);
            mnAssignValue.TrySetValue(dest, "b.c.d", new JObject { ["k"] = "v" });
            Assert.Equal("v", (string)dest.SelectToken("b.c.d.k"));
        }

        [Fact]
        public void ActivityValuesReadResourceAndSettingsFromTheBinEnvironment()
        {
            var bin = JObject.Parse(@"{'Environment':{
                'db':{'ConnectionString':'Server=127.0.0.1','ProviderName':'MySqlConnector'},
                'cfg':{'table':[{'name':'host','value':'h1'}]}}}").ToObject<BinContainer>();
            var activity = new DSLFORMATSTRING { binContainer = bin };
            activity.Properties["pattern"] = new mnField { Value = "{0}|{1}|{2}|{3}" };
            activity.Properties["Output"] = new mnField { Value = "res" };
            var values = new mnField();
            string[] parameters = { "$.resource.db", "$.settings.cfg.host", "$.Env.who", "plain" };
            for (int i = 0; i < parameters.Length; i++)
                values.Values["p" + i] = new mnField { Values = { ["Value"] = new mnField { Value = parameters[i] } } };
            activity.Properties["Params"] = values;

            var ctx = new DSLDataContext();
            ctx.SetValue("who", "me", typeOfContext.Env);
            activity.Execute(ctx);

            Assert.False(ctx.IsError, ctx.MessageError);
            Assert.Equal("Server=127.0.0.1|h1|me|plain", ctx.GetValue("res").ToString());
        }
    }
}
