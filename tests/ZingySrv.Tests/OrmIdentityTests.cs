using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Xml.Serialization;
using brarorio.jsonrpc.dsl.identity;
using Microsoft.AspNetCore.Http;
using ormhelper;
using ormlite;
using Xunit;

namespace ZingySrv.Tests
{
    public class OrmIdentityTests
    {
        private static NameValueCollection Values(params string[] pairs)
        {
            var values = new NameValueCollection();
            for (int i = 0; i < pairs.Length; i += 2) values[pairs[i]] = pairs[i + 1];
            return values;
        }

        private static Entity Nodes()
        {
            var nodes = new Entity("ormnode", "n", "id", "id,name");
            nodes.SetDB("MySqlConnector", TestServices.MySql);
            return nodes;
        }

        private static void CreateNodes()
        {
            TestServices.Sql(@"DROP TABLE IF EXISTS ormnode; DROP TABLE IF EXISTS ormkind;
                CREATE TABLE ormkind (id INT PRIMARY KEY, title VARCHAR(50));
                CREATE TABLE ormnode (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), kindid INT, lft INT, rgt INT, weight INT);
                INSERT INTO ormkind VALUES (1, 'dir'), (2, 'file');
                INSERT INTO ormnode (name, kindid, lft, rgt, weight) VALUES
                  ('root', 1, 1, 6, 1), ('a', 2, 2, 3, 2), ('b', 2, 4, 5, 3), ('other', 1, 7, 8, 4);");
        }

        private static string[] Names(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToArray();

        [Fact]
        public void EntitySelectsWithFilterJoinSortGroupOneAndTreelist()
        {
            CreateNodes();
            var nodes = Nodes().sortBy("name");
            Assert.Equal(new[] { "a", "b" }, Names(nodes.GetList("NONE", Values("kindid", "2"))));
            Assert.Equal(new[] { "a", "b" }, Names(nodes.GetList("NONE", Values("weight$g$AND$>=", "2", "weight$g$AND$<=", "3"))));
            Assert.Equal(new[] { "b" }, Names(nodes.GetList("NONE", Values("weight$g", "3"))));
            var unaliased = new Entity("ormnode", "", "id", "name");
            unaliased.SetDB("MySqlConnector", TestServices.MySql);
            Assert.Equal(new[] { "b" }, Names(unaliased.GetList("NONE", Values("weight", "3"))));
            // Another database of the same provider gets a connection of its own.
            var elsewhere = new Entity("ormnode", "n", "id", "name");
            elsewhere.SetDB("MySqlConnector", TestServices.MySql + ";Database=zingynone");
            Assert.ThrowsAny<Exception>(() => elsewhere.GetList("NONE", new NameValueCollection()));

            var kinds = new Entity("ormkind", "k", "id", "title");
            kinds.SetDB("MySqlConnector", TestServices.MySql);
            nodes.addJoin(kinds, new[] { "kindid", "id" }, "left");
            var joined = nodes.sortBy("weight").GetList("ormkind", new NameValueCollection());
            Assert.Equal(new[] { "dir", "file", "file", "dir" }, joined.Rows.Cast<DataRow>().Select(r => (string)r["title"]));

            var grouped = Nodes().setOutputFields("kindid,count(*) as cnt").groupBy("kindid").sortBy("kindid").GetList("NONE", new NameValueCollection());
            Assert.Equal(new long[] { 2, 2 }, grouped.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["cnt"])));

            Assert.Equal(new[] { "b" }, Names(Nodes().one("3")));
            var tree = Nodes().sortBy("lft");
            Assert.Equal(new[] { "root", "a", "b" }, Names(tree.treelist("1", "parentid", "lft,rgt,lft", "LRTREE")));
            Assert.Equal(new[] { "root", "a", "b" }, Names(tree.treelist("", "parentid", "lft,rgt,lft", "LRTREE")));
            Assert.Equal(new[] { "a", "b" }, Names(tree.setFilter(Values("kindid", "2")).treelist("1", "parentid", "lft,rgt,lft", "LRTREE")));
        }

        [Fact]
        public void FilterKeysBuildConditionsGroupedByTheirGroupName()
        {
            CreateNodes();
            var nodes = Nodes();
            nodes.setFilter(Values("kindid", "1"));
            var sql = nodes.getSql("NONE", Values("name$g1$AND$like", "r%", "k.title", "dir")).CommandText;

            Assert.Contains("select n.id,n.name from ormnode as n", sql);
            Assert.Contains("AND  ( n.name like @name )", sql);
            Assert.Contains("AND (k.title = @k.title)", sql);
            Assert.Contains("AND (n.kindid = @kindid)", sql);
            // Conditions of one group stand together, before the ungrouped ones.
            Assert.True(sql.IndexOf("n.name like") < sql.IndexOf("k.title ="));
            Assert.Equal(new[] { "root" }, Names(Nodes().setFilter(Values("kindid", "1")).GetList("NONE", Values("name$g1$AND$like", "r%"))));
        }

        [Fact]
        public void EntitySetInsertsUpdatesAndDeletes()
        {
            CreateNodes();
            var nodes = Nodes();
            var inserted = nodes.Set(Values("name", "c", "weight", "5"));
            var id = Convert.ToString(inserted.Rows[0]["id"]);
            Assert.Equal("5", id);
            Assert.Equal(1, inserted.Rows[0]["res"]);

            Assert.Equal(1, nodes.Set(Values("name", "d", "id", id)).Rows[0]["res"]);
            Assert.Equal(1, nodes.Set(Values("name", "e")).Rows[0]["res"]);
            nodes.Set(Values("id", id, "weight", "2"), "weight = weight + @weight");
            var row = nodes.setOutputFields("*").one(id).Rows[0];
            Assert.Equal(("d", 7), ((string)row["name"], Convert.ToInt32(row["weight"])));

            Assert.Equal(1, nodes.Del(Values("name", "d")).Rows[0]["res"]);
            Assert.Equal(1, nodes.DelById("1").Rows[0]["res"]);
            // An entity whose key is not named id.
            var byName = new Entity("ormnode", "n", "name", "id,name");
            byName.SetDB("MySqlConnector", TestServices.MySql);
            Assert.Equal("3", Convert.ToString(byName.one("b").Rows[0]["id"]));
            Assert.Equal(1, byName.DelById("other").Rows[0]["res"]);
            Assert.Equal(new[] { "a", "b", "e" }, Names(Nodes().sortBy("id").GetList("NONE", new NameValueCollection())));
        }

        [Fact]
        public void DataMapConvertsMergesAndHashes()
        {
            var converted = DataMap.ConvertMap(Values("a", "1", "b", "", "c", "3"), "a=x;b=y;c=z");
            Assert.Equal(new[] { "x", "z" }, converted.AllKeys);
            Assert.Equal("3", converted["z"]);

            var destination = Values("x", "old", "keep", "k");
            DataMap.Merge(destination, converted);
            Assert.Equal(("1", "k"), (destination["x"], destination["keep"]));
            // Each byte of the MD5 as three decimal digits.
            Assert.StartsWith("212029140217", DataMap.MD5Compute(""));
            Assert.Equal(48, DataMap.MD5Compute("").Length);
        }

        [Fact]
        public void OrmHelperLoadsAnEdmxAndEntityTypesDeserialize()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, @"<edmx:Edmx Version='3.0' xmlns:edmx='http://schemas.microsoft.com/ado/2009/11/edmx'>
                <edmx:Runtime><edmx:StorageModels/><edmx:ConceptualModels/></edmx:Runtime></edmx:Edmx>");
            new OrmHelperClass().load(file);

            var xml = @"<EntityType Name='mnuser'><Key><PropertyRef Name='id'/></Key>
                <Property Name='id' Type='int' Nullable='false' StoreGeneratedPattern='Identity'/>
                <NavigationProperty Name='roles' Relationship='r' FromRole='a' ToRole='b'/></EntityType>";
            var entity = (EntityType)new XmlSerializer(typeof(EntityType)).Deserialize(new StringReader(xml));
            Assert.Equal("mnuser", entity.Name);
            Assert.Equal("id", entity.Key.Single().Name);
            Assert.Equal("Identity", entity.Property.Single().StoreGeneratedPattern);
            Assert.Equal("b", entity.NavigationProperty.Single().ToRole);
        }

        [Fact]
        public void UserRegistersLogsInAndReadsItsRoles()
        {
            TestServices.Sql("DROP TABLE IF EXISTS mnuser, mnrole, mnuserrole, mnregobject, mnroleright;"
                + File.ReadAllText(Path.Combine(ServerHost.RepoRoot, "src", "brarorio.jsonrpc.dsl", "identity", "identity.sql")));
            var user = new CUser("MySqlConnector", TestServices.MySql);
            string registered = null, message = null;
            user.onregistration = (id, msg) => (registered, message) = (id, msg);

            Assert.True(user.registration(Values("login", "ann@x", "password", CUser.GetMd5Hash("pw"), "email", "ann@x")));
            Assert.Equal(("1", ""), (registered, message));
            Assert.False(user.registration(Values("login", "ann@x", "password", "x", "email", "other@x")));
            Assert.Contains("ann@x", message);
            Assert.True(user.Exists("ann@x"));
            Assert.False(user.Exists("bob"));

            string loggedIn = null;
            user.onlogin = (id, msg) => (loggedIn, message) = (id, msg);
            Assert.Equal("1", user.login("ann@x", CUser.GetMd5Hash("pw")));
            Assert.Equal("1", loggedIn);
            Assert.Equal("", user.login("ann@x", "wrong"));
            Assert.Equal("User does not exists", message);

            Assert.Equal("ann@x", user.one("1").Rows[0]["email"]);
            TestServices.Sql("INSERT INTO mnrole (id, name) VALUES (1, 'admin'), (2, 'guest'); INSERT INTO mnuserrole (mnuserid, mnroleid) VALUES (1, 1);");
            Assert.Equal(new[] { "admin" }, user.Roles("1").Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Fact]
        public void TokensHashesAndCookies()
        {
            const string key = "a-secret-key-of-thirty-two-chars!";
            var payload = new JwtPayload("iss", "aud", new[] { new Claim("sub", "me") }, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5));
            var token = CUser.MakeJwt(payload, key);
            Assert.True(CUser.ValidateToken(token, "iss", "aud", key));
            Assert.False(CUser.ValidateToken(token, "iss", "other", key));
            Assert.False(CUser.ValidateToken(token, "iss", "aud", key.ToUpperInvariant()));
            Assert.False(CUser.ValidateToken("not a token", "iss", "aud", key));
            var expired = new JwtPayload("iss", "aud", new Claim[0], DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1));
            Assert.False(CUser.ValidateToken(CUser.MakeJwt(expired, key), "iss", "aud", key));

            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CUser.GetMd5Hash("abc"));

            var context = new DefaultHttpContext();
            CUser.addCookie(context.Response, "auth", "v", 1);
            Assert.Contains(context.Response.Headers.SetCookie, c => c.StartsWith("auth=v;") && c.Contains("expires="));
        }
    }
}
