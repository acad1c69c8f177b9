using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace ZingySrv.Tests
{
    /// <summary>
    /// ZingySrv on Kestrel at a loopback port, with a gate for each flow of data/activities.dat and
    /// the identity provider on, so that activities can call its own gates.
    /// </summary>
    public class ActivityServer : IDisposable
    {
        public readonly string Url = "http://127.0.0.1:" + ServerHost.FreePort();
        public readonly LogSink Logs = new LogSink();
        private readonly IWebHost host;

        public ActivityServer()
        {
            TestServices.Sql("DROP TABLE IF EXISTS mnuser, mnrole, mnuserrole, mnregobject, mnroleright;"
                + File.ReadAllText(Path.Combine(ServerHost.RepoRoot, "src", "brarorio.jsonrpc.dsl", "identity", "identity.sql"))
                + "INSERT INTO mnuser (login, password) VALUES ('ann', 'secret');");
            var root = ServerHost.NewContentRoot("activities.dat", Url);
            var flows = JObject.Parse(File.ReadAllText(Path.Combine(root, "zingy.dat")))["FlowSet"].Children<JProperty>().Select(p => p.Name);
            host = ServerHost.Builder(root, Logs, new[] { "--urls", Url }, ServerHost.Gates(flows.ToArray()).Concat(new[]
            {
                "AppSetting:Settings:server:identityprovider:default=true",
                "AppSetting:Settings:server:identityprovider:provider=MySqlConnector",
                "AppSetting:Settings:server:identityprovider:connectionString=" + TestServices.MySql,
            }).ToArray()).Build();
            host.Start();
        }

        public static async Task<(JObject reply, HttpResponseMessage response)> Call(HttpClient client, string gate, object parameters,
            string method = "m", AuthenticationHeaderValue auth = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/" + gate)
            {
                Content = new StringContent(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JToken.FromObject(parameters), ["id"] = 1 }.ToString(), Encoding.UTF8)
            };
            request.Headers.Authorization = auth;
            var response = await client.SendAsync(request);
            return (JObject.Parse(await response.Content.ReadAsStringAsync()), response);
        }

        public async Task<JToken> Result(string gate, object parameters, string method = "m")
        {
            using var client = new HttpClient { BaseAddress = new Uri(Url) };
            var reply = (await Call(client, gate, parameters, method)).reply;
            Assert.True(reply["error"] == null, reply.ToString());
            return reply["result"];
        }

        public async Task<string> Error(string gate, object parameters, string method = "m")
        {
            using var client = new HttpClient { BaseAddress = new Uri(Url) };
            var reply = (await Call(client, gate, parameters, method)).reply;
            Assert.Null(reply["result"]);
            return (string)reply["error"]["message"];
        }

        public void Dispose()
        {
            host.StopAsync().Wait();
            host.Dispose();
        }
    }

    public class ActivityTests : IClassFixture<ActivityServer>
    {
        private readonly ActivityServer server;

        public ActivityTests(ActivityServer server)
        {
            this.server = server;
        }

        private static void Same(string expected, JToken actual) => Assert.Equal(JToken.Parse(expected), actual, JToken.EqualityComparer);

        /// <summary>A loopback URL that answers one request with the status and body given.</summary>
        private static string AnswerOnce(int status, string body)
        {
            var url = "http://127.0.0.1:" + ServerHost.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.StatusCode = status;
                t.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                t.Result.Response.Close();
                listener.Stop();
            });
            return url;
        }

        [Fact]
        public async Task FlowRunsItsStepsInOrderThroughMarkersAndTheEndPointChain()
        {
            Same("{'trace':['v1','ep','v2']}", await server.Result("order", new { }));
        }

        [Fact]
        public async Task VarCopiesFromEveryScope()
        {
            var result = await server.Result("var", new { a = 5 });
            Same("{'decl':'x','fromLocal':5,'fromSettings':'h1','iss':'zingysrv','again':{'decl':'x'}}",
                new JObject(((JObject)result).Properties().Where(p => p.Name != "fromResource")));
            Assert.Equal(TestServices.MySql, (string)result["fromResource"]);
        }

        [Fact]
        public async Task RouterTakesTheFirstMatchingRouteElseTheDefault()
        {
            Same("{'route':'big'}", await server.Result("router", new { n = 15 }));
            Same("{'route':'small'}", await server.Result("router", new { n = 3 }));
        }

        [Fact]
        public async Task EndpointRouterRunsTheStepNamedByTheMethod()
        {
            Same("{'ran':'add'}", await server.Result("method", new { }, "add"));
            Same("{'ran':'sub'}", await server.Result("method", new { }, "sub"));
            Assert.Contains("Endpoint Not Found. Entry name = mul", await server.Error("method", new { }, "mul"));
        }

        [Fact]
        public async Task TryCatchesAThrowAndAThrowAloneFailsTheCall()
        {
            Same("{'caught':'yes'}", await server.Result("try", new { msg = "bad" }));
            Assert.Contains("ErrorCode = E2, \"bad\"", await server.Error("throw", new { msg = "bad" }));
        }

        [Fact]
        public async Task FlowCallPassesParamsAndRunsOncePerForEachItem()
        {
            Same("{'x':7,'seen':[1,2,3]}", await server.Result("call", new { x = 7, list = new[] { 1, 2, 3 } }));
            // A ForEach call whose item name is unset fails the call.
            await server.Error("callbad", new { list = new[] { 1 } });
        }

        [Fact]
        public async Task AsyncRunsEachActivityOnItsOwnContextCopy()
        {
            Same("{'results':[{'r':'one'},{'r':'two'}]}", await server.Result("async", new { }));
            // A step marked IsAsync ends the flow: the step after it is not run by the flow.
            using var client = new HttpClient { BaseAddress = new Uri(server.Url), Timeout = TimeSpan.FromSeconds(10) };
            Same("{}", (await ActivityServer.Call(client, "asyncstep", new { })).reply["result"]);
        }

        [Fact]
        public async Task AwaitRunsItsChain()
        {
            // Its chain is shorter than its items: the last step runs once. The flow then runs the
            // chain once more, from the await's startID.
            Same("{'a':'1','b':['1','1']}", await server.Result("await", new { }));
        }

        [Fact]
        public async Task FormatStringFillsThePattern()
        {
            Assert.Equal("5-lit", (string)(await server.Result("format", new { a = 5 }))["local"]["s"]);
        }

        [Fact]
        public async Task TransformDoesEveryDirection()
        {
            var local = (await server.Result("transform", new { doc = new { name = "zed" }, text = "a b&c", words = new[] { "x", "y" } }))["local"];
            Assert.Equal("<doc><name>zed</name></doc>", (string)local["xml"]["body"]);
            Same("{'doc':{'name':'zed'}}", local["json"]);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("a b&c")), (string)local["b64"]["body"]);
            Assert.Equal("a b&c", (string)local["plain"]);
            Assert.Equal("a+b%26c", (string)local["url"]);
            Assert.Equal("a b&c", (string)local["unurl"]);
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("a b&c"))), (string)local["md5"]);
            Assert.True(Guid.TryParse((string)local["id"], out _));
            Assert.Equal("x y", (string)local["joined"]);
        }

        [Fact]
        public async Task XsltTransformsWithTheBodyAndWithAFile()
        {
            var local = (await server.Result("xslt", new { xml = "<r><name>Ann</name></r>", doc = new { name = "Bob" } }))["local"];
            Assert.Equal("Hello Ann", (string)local["data"]["body"]);
            Assert.Equal("File Bob", (string)local["file"]["body"]);
        }

        [Fact]
        public async Task EventLogWritesItsVariablesAtItsLevel()
        {
            var what = Guid.NewGuid().ToString("N");
            await server.Result("log", new { what });
            Assert.Contains(server.Logs.Messages, m => m.StartsWith("Warning: audit : ") && m.Contains(what) && m.Contains("fixed"));
        }

        [Fact]
        public async Task HttpRestAndJrpcCallAGate()
        {
            var http = (await server.Result("http", new { url = server.Url + "/echo", body = "{\"method\":\"m\",\"params\":{\"q\":1},\"id\":9}" }))["http"];
            Assert.Equal(200, (int)http["StatusCode"]);
            Same("{'jsonrpc':'2.0','result':{'params':{'q':1}},'id':'9'}", http["Body"]);
            Assert.Contains(http["Headers"], h => (string)h["Key"] == "Authorization");

            var rest = (await server.Result("rest", new { url = server.Url + "/echo", a = 3 }))["local"]["rest"];
            Assert.Equal(200, (int)rest["StatusCode"]);
            Same("{'params':{'a':3}}", rest["Body"]["result"]);

            var jrpc = (await server.Result("jrpc", new { a = 4 }))["local"]["jrpc"];
            Same("{'params':{'a':4,'b':{'c':'lit'}}}", jrpc["Body"]["result"]);

            // A JSON array, a 201 and an empty 204 are answers too.
            Same("[1,2]", (await server.Result("http", new { url = AnswerOnce(200, "[1,2]"), body = "{}" }))["http"]["Body"]);
            rest = (await server.Result("rest", new { url = AnswerOnce(201, "[7]"), a = 1 }))["local"]["rest"];
            Assert.Equal((201, "[7]"), ((int)rest["StatusCode"], rest["Body"].ToString(Newtonsoft.Json.Formatting.None)));
            Assert.Equal("", (string)(await server.Result("rest", new { url = AnswerOnce(204, ""), a = 1 }))["local"]["rest"]["Body"]);
        }

        [Fact]
        public async Task SmtpSendsTheMail()
        {
            var subject = Guid.NewGuid().ToString("N");
            await server.Result("smtp", new { to = "rcpt@example.test", subject, body = "hello there" });
            var folder = Path.Combine((string)TestServices.Settings["mailFolder"], "new");
            var mail = Directory.GetFiles(folder).Select(File.ReadAllText).Single(m => m.Contains(subject));
            Assert.Contains("To: rcpt@example.test", mail);
            Assert.Contains("hello there", mail);
        }

        [Fact]
        public async Task SqlQueriesScalarsUpdatesAndRunsABranchPerRow()
        {
            TestServices.Sql(@"DROP TABLE IF EXISTS sqlsrc, sqlcopy; CREATE TABLE sqlsrc (id INT PRIMARY KEY, name VARCHAR(20));
                CREATE TABLE sqlcopy (name VARCHAR(20)); INSERT INTO sqlsrc VALUES (1, 'a'), (2, 'b'), (3, 'c');");
            var local = (await server.Result("sql", new { min = 1 }))["local"];
            Same("[{'name':'table_0','rows':[{'id':2,'name':'b'},{'id':3,'name':'c'}]},{'name':'table_1','rows':[]},{'name':'table_2','rows':[{'n':3}]}]", local["rows"]);
            Assert.Equal("a", (string)local["name"]);
            Assert.Equal(2, (int)local["changed"]);

            await server.Result("sqlevent", new { });
            Assert.Equal("a,B,C", TestServices.Sql("SELECT GROUP_CONCAT(name ORDER BY name) FROM sqlcopy"));
        }

        [Fact]
        public async Task RabbitMqPutsGetsAllConsumesAndDeclaresTheQueue()
        {
            // A message from elsewhere, with a header that is a number, is first in the queue.
            var queue = "zq-" + Guid.NewGuid().ToString("N");
            var factory = new ConnectionFactory { Uri = new Uri((string)TestServices.Settings["rabbitmq"]) };
            using var connection = factory.CreateConnection();
            using var channel = connection.CreateModel();
            channel.QueueDeclare(queue, false, false, false);
            var properties = channel.CreateBasicProperties();
            properties.CorrelationId = "c0";
            properties.Headers = new System.Collections.Generic.Dictionary<string, object> { ["n"] = 5 };
            channel.BasicPublish("", queue, properties, Encoding.UTF8.GetBytes("{\"k\":0}"));

            var local = (await server.Result("mq", new { queue, body = "{\"k\":1}" }))["local"];
            Assert.Equal("c0", (string)local["one"]["CorrelationId"]);
            Same("[{'Name':'n','Value':5}]", local["one"]["Headers"]);
            Assert.Equal("c1", (string)local["all"].Single()["CorrelationId"]);
            Same("{'k':1}", local["all"][0]["Body"]);
            Same("[{'Name':'h','Value':'hv'}]", local["all"][0]["Headers"]);
            Assert.Equal("c5", (string)local["consumed"]["CorrelationId"]);
            // CONSUME leaves the messages of other receivers in the queue, in order.
            Assert.Equal(new[] { "c2", "c3", "c4" }, local["rest"].Select(m => (string)m["CorrelationId"]));
            Assert.Null(local["none"]);

            // A body that is not JSON fails the GET and stays in the queue.
            var plain = "zq-" + Guid.NewGuid().ToString("N");
            await server.Error("mq", new { queue = plain, body = "plain" });
            Assert.Equal(3u, channel.MessageCount(plain));
        }

        [Fact]
        public async Task ExchangesAreCreatedAndQueuesBound()
        {
            var exchange = "zx-" + Guid.NewGuid().ToString("N");
            var factory = new ConnectionFactory { Uri = new Uri((string)TestServices.Settings["rabbitmq"]) };
            using var connection = factory.CreateConnection();
            using var channel = connection.CreateModel();
            var queue = channel.QueueDeclare("zq-" + Guid.NewGuid().ToString("N"), false, false, true).QueueName;
            await server.Result("exchange", new { exchange, queue });

            channel.BasicPublish(exchange, "", null, Encoding.UTF8.GetBytes("through"));
            BasicGetResult got = null;
            for (int i = 0; i < 50 && got == null; i++, await Task.Delay(100)) got = channel.BasicGet(queue, true);
            Assert.Equal("through", Encoding.UTF8.GetString(got.Body.ToArray()));
        }

        [Fact]
        public async Task IronPythonRunsTheScriptWithInputsAndOutputs()
        {
            Same("{'py':{'y':42,'z':'ABC'}}", await server.Result("python", new { x = 21 }));
        }

        [Fact]
        public async Task AuthorizationChecksBasicLoginBearerTokensAndGivesAnonymousTokens()
        {
            using var client = new HttpClient { BaseAddress = new Uri(server.Url) };
            AuthenticationHeaderValue Basic(string login, string password) =>
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));

            var none = await ActivityServer.Call(client, "authnone", new { });
            // An empty token: Kestrel drops the trailing space of "Bearer ".
            Assert.Equal("Bearer", none.response.Headers.GetValues("Authorization").Single());

            var good = await ActivityServer.Call(client, "auth", new { }, auth: Basic("ann", "secret"));
            Same("{'userLogin':'ann','userIdentity':'1'}", good.reply["result"]["local"]);
            var token = good.response.Headers.GetValues("Authorization").Single().Substring("Bearer ".Length);
            Assert.NotEmpty(token);

            // A wrong password, and the right one in other letter case.
            foreach (var password in new[] { "nope", "SECRET" })
            {
                var wrong = await ActivityServer.Call(client, "auth", new { }, auth: Basic("ann", password));
                Assert.Contains("Permission denied", (string)wrong.reply["error"]["message"]);
                Assert.Equal("Bearer", wrong.response.Headers.GetValues("Authorization").Single());
            }

            var bearer = await ActivityServer.Call(client, "auth", new { }, auth: new AuthenticationHeaderValue("Bearer", token));
            Same("{'userLogin':'ann','userIdentity':'1'}", bearer.reply["result"]["local"]);

            var parts = token.Split('.');
            var forged = parts[0] + "." + parts[1] + "." + parts[2].Substring(0, parts[2].Length - 2) + "AA";
            var refused = await ActivityServer.Call(client, "auth", new { }, auth: new AuthenticationHeaderValue("Bearer", forged));
            Assert.Contains("Token not valid", (string)refused.reply["error"]["message"]);

            var anonymous = await ActivityServer.Call(client, "auth", new { });
            Same("{'userIdentity':'','userLogin':'Anonymous'}", anonymous.reply["result"]["local"]);
            Assert.True(anonymous.response.Headers.GetValues("Authorization").Single().Length > "Bearer ".Length);
        }

        [Fact]
        public async Task PermissionPassesWithoutVerifyAndRefusesWithoutAnIdentityProvider()
        {
            using var testServer = ServerHost.Start(ServerHost.NewContentRoot("activities.dat"), ServerHost.Gates("permfalse", "permtrue", "permmaybe"));
            var client = testServer.CreateClient();
            Same("{'perm':'passed'}", (await ActivityServer.Call(client, "permfalse", new { })).reply["result"]);
            Assert.Contains("Identity Provider Not Allowed.", (string)(await ActivityServer.Call(client, "permtrue", new { })).reply["error"]["message"]);
            Assert.Contains("Field Verify is empty", (string)(await ActivityServer.Call(client, "permmaybe", new { })).reply["error"]["message"]);
        }
    }
}
