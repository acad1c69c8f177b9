using System.Data;
using System.Data.SQLite;
using Dapper;

namespace CydaNix.Controls
{
    class Appserver
    {
        private string _connectionstring;

        public Appserver(string ConnectionString)
        {
            _connectionstring = ConnectionString;
        }

        public void FillData(DataTable dt)
        {
            using (var adapter = new SQLiteDataAdapter("select id,name,port,'stopped' as status from appserver", _connectionstring))
            {
                adapter.Fill(dt);
            }
        }

        public void add(string id, string name, string port)
        {
            using (IDbConnection conn = new SQLiteConnection(_connectionstring))
            {
                string sqlQuery = "insert into appserver (id,name,port) values(@id,@name,@port)";
                conn.Execute(sqlQuery, new { id, name, port = int.Parse(port) });
            }
        }

        public void update(string id, string name)
        {
            using (IDbConnection conn = new SQLiteConnection(_connectionstring))
            {
                string sqlQuery = "update appserver set name = @name where id = @id";
                conn.Execute(sqlQuery, new { id, name });
            }
        }

        public bool find(string id)
        {
            int cnt = 0;
            using (IDbConnection conn = new SQLiteConnection(_connectionstring))
            {
                string sqlQuery = "select count(*) from appserver where id = @id";
                cnt = conn.QuerySingle<int>(sqlQuery, new { id });
            }

            return cnt == 0 ? false : true;
        }

        public void del(string id)
        {
            using (IDbConnection conn = new SQLiteConnection(_connectionstring))
            {
                string sqlQuery = "delete from appserver where id = @id";
                conn.Execute(sqlQuery, new { id });
            }
        }

        public int max()
        {
            int port= 5000;
            using (IDbConnection conn = new SQLiteConnection(_connectionstring))
            {
                string sqlQuery = "select ifnull(max(port),0) from appserver ";
                int maxport = conn.QuerySingle<int>(sqlQuery, null);
                port = maxport > 0 ? maxport+2 : 5000;
            }

            return port;
        }
    }
}
