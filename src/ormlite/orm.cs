/*
 * Builds and runs parameterized SQL for one table at a time through ADO.NET provider factories.
 * DataBaseConnect holds process-wide state: a cache of connections keyed by provider and
 * connection string, a current provider and one active transaction. An Entity copies the current
 * provider when it is constructed, so setCurrentConnect must run before entities are created;
 * SetDB can repoint a single entity afterwards. Entity setters record query state. GetList and one
 * turn that state plus caller parameters into a select, while Set, Del and DelById build insert,
 * update or delete commands. Query and Execute open the cached connection on demand, attach the
 * shared transaction and return a DataTable.
 */
using System;
using System.Data;   
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace ormlite
{
    /// <summary>
    /// Static helpers for copying and renaming NameValueCollection entries, and for hashing a
    /// string to digits.
    /// </summary>
    public static class DataMap
    {
        /// <summary>
        /// Renames keys using a map such as "a=x;b=y". For source {a:"1", b:""} the result is
        /// {x:"1"}, because entries whose source value is null or empty are skipped. A null source
        /// gives an empty collection. Each pair whose source value is non-empty must contain '=',
        /// since fields[1] is read.
        /// </summary>
        public static NameValueCollection ConvertMap(NameValueCollection source,string mapfield)
        {
            NameValueCollection res=new NameValueCollection();
            if(source==null) return res;
            string[] fs=mapfield.Split(new char[]{';'});
            for(int i=0;i<=fs.Length-1;i++)
            {
                string v=fs[i];
                string[] fields=v.Split(new char[]{'='});
                if (!string.IsNullOrEmpty(source[fields[0]]))
                {
                    res.Add(fields[1], source[fields[0]]);
                }
            }
            return res;
        }

        /// <summary>
        /// Writes every source key into destination and replaces any values already stored there. A
        /// null on either side leaves destination unchanged. Reading source[key] joins multiple
        /// values with commas, so a multi-valued key arrives as one value.
        /// </summary>
        public static void Merge(NameValueCollection destination, NameValueCollection source)
        {
            if (destination == null) return;
            if (source == null) return;
            foreach (string key in source)
            {
                destination[key] =  source[key];
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and writes each of the 16 bytes as three decimal digits,
        /// so the result is always 48 digits long. For example, byte 7 becomes "007" and byte 255
        /// becomes "255"; the output is not hexadecimal.
        /// </summary>
        public static string MD5Compute(string s)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] hash = md5.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(s));
            StringBuilder str = new StringBuilder();
            foreach (byte hashByte in hash)
            {
                str.Append(String.Format("{0:000}", hashByte));
            }
            return str.ToString();
        }

    }

    /// <summary>
    /// Holds the provider name, factory and connection that DataBaseConnect marks as current. The
    /// Entity constructor copies these fields.
    /// </summary>
    public class CurrentDbProvider
    {
        public string ProviderName = string.Empty;
        public DbProviderFactory dbFactory;
        public DbConnection connection;
        private DbTransaction activetransaction;

        public DbTransaction ActiveTransaction {
            get { return activetransaction; }
            set { activetransaction = value; }
        }
    }

    /// <summary>
    /// Every member is static, so the connection cache, the current provider and the active
    /// transaction are shared by all entities in the process.
    /// </summary>
    public static class DataBaseConnect
    {
        /// <summary>
        /// Maps "provider|connectionstring" to a DbConnection. Entities using the same pair
        /// therefore share one connection object.
        /// </summary>
        private static SortedList cnlist = new SortedList();
        private static CurrentDbProvider currentProvider = new CurrentDbProvider();
        /// <summary>
        /// When set, Execute and Query attach this transaction to every command they run. Setting
        /// it back to null makes later commands run with no transaction.
        /// </summary>
        private static DbTransaction activetransaction = null;

        /// <summary>
        /// Returns the cached connection for the pair, or creates one with the provider's factory
        /// and caches it. The connection is not opened here; Query and Execute open it on first
        /// use.
        /// </summary>
        public static DbConnection getConnection(string providerName, string connectionstring)
        {
            // One connection for each provider and connection string.
            string key = providerName + "|" + connectionstring;
            if(cnlist[key]!=null)
            {
                return (DbConnection)cnlist[key];
            }else{
                // GetFactory throws if providerName is not registered, and in that case nothing is
                // cached.
                DbProviderFactory dbFac = DbProviderFactories.GetFactory(providerName);
                DbConnection cn = dbFac.CreateConnection();
                cn.ConnectionString = connectionstring;
                cnlist[key] = cn;
                return (DbConnection) cnlist[key];
            }

        }

        public static CurrentDbProvider CurrentConnection()
        {
            return currentProvider;
        }

        /// <summary>
        /// Makes the pair current for entities created afterwards; entities already built keep the
        /// connection they copied. The cached connection is reused when the key exists, the same
        /// way getConnection does.
        /// </summary>
        public static void setCurrentConnect(string providerName, string connectionstring)
        {
            string key = providerName + "|" + connectionstring;
            if (cnlist[key] != null)
            {
                currentProvider.connection = (DbConnection)cnlist[key];
                currentProvider.dbFactory = DbProviderFactories.GetFactory(providerName);
                currentProvider.ProviderName = providerName;
            }
            else
            {
                DbProviderFactory dbFac = DbProviderFactories.GetFactory(providerName);
                DbConnection cn = dbFac.CreateConnection();
                cn.ConnectionString = connectionstring;
                cnlist[key] = cn;
                currentProvider.connection = cn;
                currentProvider.dbFactory = dbFac;
                currentProvider.ProviderName = providerName;

            }
        }

        public static DbTransaction ActiveTransaction
        {
            get {return activetransaction;}
            set {activetransaction = value; }
        }

    }
    
    
    

    /// <summary>
    /// Callback signature for Entity.OnAfterQuery: it receives a result table and the kind of query
    /// that produced it.
    /// </summary>
    public delegate void OnExecute(DataTable tbl, QueryType qtype);

    public enum QueryType
    {
        select, insert, update, delete, command
    };

    /// <summary>
    /// Represents one table, with an optional alias and a key column, plus the query state that the
    /// setters record and the private builders turn into SQL.
    /// </summary>
    public class Entity : IEntity
    {
        public string entityname, pk;
        public string _alias;  
        /// <summary>
        /// Merged into the caller's parameters by every select and by treelist. Its keys use the
        /// same "field$group$op$cmp" syntax that makewhereparam reads.
        /// </summary>
        public NameValueCollection aFilter;  
        public OnExecute OnAfterQuery;
        /// <summary>
        /// Keyed by the joined table name, or by "name as alias" when the name is already present.
        /// Each value is a SortedList holding entity, byfields and type. These same key strings,
        /// comma-separated, form the type argument that switches joins on in GetList.
        /// </summary>
        public SortedList aJoin = new SortedList();
        public SortedList aExists = new SortedList();
        public string aGroupBy = String.Empty, aSort = String.Empty, aOutFields = String.Empty;
        public int Limit;
        private string dbProvider = string.Empty;
        private DbProviderFactory dbFactory ;
        private DbConnection cndb ;
        private string connectionstr=string.Empty;
        /// <summary>
        /// SQL run right after an insert to read the generated key. identitycommand chooses it from
        /// the provider name.
        /// </summary>
        private string sIdentity = string.Empty;


        /// <summary>
        /// Copies the current provider at construction time. If setCurrentConnect has not run, the
        /// factory and connection copied here are null, and building or running a query fails until
        /// SetDB is called.
        /// </summary>
        public Entity(string _entityname, string _alias, string _pkname,string outputfields)
        {
            setEntityName(_entityname, _pkname, _alias);
            setOutputFields(outputfields);
            CurrentDbProvider provider = DataBaseConnect.CurrentConnection();
            if (provider != null)
            {
                dbFactory = provider.dbFactory;
                cndb = provider.connection;                
                dbProvider = provider.ProviderName;
                sIdentity = identitycommand(provider.ProviderName);
            }
            
        }

        /// <summary>
        /// Picks the statement by substring of the lower-cased provider name, and later checks
        /// override earlier ones. For example, "System.Data.SqlClient" gives SCOPE_IDENTITY(), and
        /// a name containing "sqlite" gives last_insert_rowid(). A name that matches none of the
        /// checks keeps the first text.
        /// </summary>
        private string identitycommand(string provider)
        {
            string sIdentity = " select last_identity()";
            string  providername = provider.ToLower();
            if (providername.Contains("system.data.sqlserverce"))
            {
                sIdentity = "select @@IDENTITY as id ";
            }
            else if(providername.Contains("system.data.sqlclient"))
            {
                sIdentity = "select SCOPE_IDENTITY() as id ";                
             }
            
            if (providername.Contains("mysql"))
            {
                sIdentity = "select LAST_INSERT_ID() as id ";
            }
            if (providername.Contains("sqlite"))
            {
                sIdentity = "select last_insert_rowid() as id";
            }

            return sIdentity;
        }

        /// <summary>
        /// Falls back to the table name, so SQL can always qualify columns with alias(). With
        /// entityname "users" and no alias, columns become users.id.
        /// </summary>
        public string alias()
        {
            if (string.IsNullOrEmpty(_alias))   return entityname;
            return _alias;
        }

        /// <summary>
        /// Switches only this entity to the cached connection for the pair and refreshes its
        /// factory and identity statement. Other entities and the current provider are unchanged.
        /// </summary>
        public void SetDB(string providerName,string connectionstring)
        {
            dbProvider = providerName;
            connectionstr = connectionstring;
            cndb = DataBaseConnect.getConnection(providerName, connectionstring);
            dbFactory = DbProviderFactories.GetFactory(providerName);
            sIdentity = identitycommand(providerName);
        }

        public Entity setEntityName(string name, string pk, string alias)
        {
            entityname = name;
            this.pk = pk;
            this._alias = alias;
            return this;
        }   
     
        /// <summary>
        /// Stores a copy, so later changes to the caller's collection do not alter the filter.
        /// </summary>
        public Entity setFilter(NameValueCollection aFilter)
        {
          this.aFilter = new NameValueCollection(aFilter);
          return this;
        }

        private ArrayList ArrayToArrayList(string[] l)
        {
            ArrayList res = new ArrayList();
            for (int i = 0; i <= l.Length - 1; i++)
            {
                res.Add(l[i]);
            }
            return res;
        }

        /// <summary>
        /// makejoin reads aByFields[0] as a column of this entity and aByFields[1] as a column of
        /// the joined one. A second join to the same table is stored under "name as alias", and a
        /// later join with that same alias replaces it.
        /// </summary>
        public Entity addJoin(Entity entity, string[] aByFields, string type)
        {
          SortedList ent = new SortedList();
          ArrayList byflds = ArrayToArrayList(aByFields);
          ent.Add("entity", entity);
          ent.Add("byfields", byflds);
          ent.Add("type", type);
          if(aJoin[entity.entityname]==null)  
            aJoin[entity.entityname] = ent;
          else
            aJoin[entity.entityname + " as " + entity._alias] = ent;
          
          return this;
        }

        /// <summary>
        /// Only the first entity per table name is kept; later calls with the same name change
        /// nothing.
        /// </summary>
        public Entity addExists(Entity entity, ArrayList aByFields, bool bNot)
        {
          if(aExists[entity.entityname]==null)
          {
            SortedList ent = new SortedList();
            ent["entity"] = entity;
            ent["byfields"] = aByFields;
            ent["opnot"] = bNot;
            aExists[entity.entityname] = ent;
          }  
        return this;
        }

        public Entity setLimit(int ilim)
        {
          Limit = ilim;   
          return this;
        }

        public Entity groupBy(string aFields)
        {
          this.aGroupBy = aFields;
         return this;
        }

        public Entity sortBy(string aFields)
        {
            aSort = aFields;
            return this;
        }

        public Entity setOutputFields(string aFields)
        {
            aOutFields = aFields;
            return this;
        }

        /// <summary>
        /// Makes a shallow copy, so aJoin, aExists and aFilter are shared with the clone and adding
        /// a join to either object shows in both. Setters that assign a new value, such as
        /// setFilter or sortBy, affect only the object they are called on.
        /// </summary>
        public Entity Clone()
        {
            return (Entity)this.MemberwiseClone();
        }

        /// <summary>
        /// Runs a non-query and returns a one-row table. The "res" column holds the affected-row
        /// count. The pk column, typed Int32, holds the generated key when bIdentity is set and
        /// stays empty otherwise.
        /// </summary>
        public DataTable Execute(DbCommand sql, bool bIdentity)
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add(new DataColumn("res", Type.GetType("System.Int32")));
            tbl.Columns.Add(new DataColumn(pk, Type.GetType("System.Int32")));
          
            int ires = 0;
            // Opens the connection lazily and leaves it open, so later calls on the same
            // connection reuse it.
            if (cndb.State == ConnectionState.Closed)
            {
                cndb.Open();
            }
            sql.Connection = cndb;
            sql.Transaction = DataBaseConnect.ActiveTransaction != null ? DataBaseConnect.ActiveTransaction : null;
            ires = sql.ExecuteNonQuery();
          
            DataRow row = tbl.NewRow();
            row["res"] = ires;
            // Runs the identity query on the same connection and transaction immediately after the
            // insert, so that the provider function reports the key generated by that insert.
            if (bIdentity)
            {
                using DbCommand identityCommand = cndb.CreateCommand();                
                identityCommand.Transaction = DataBaseConnect.ActiveTransaction != null ? DataBaseConnect.ActiveTransaction : null;
                identityCommand.CommandText = sIdentity;
                object id = identityCommand.ExecuteScalar();
                row[pk] = id;
            }
            tbl.Rows.Add(row);
           
            return tbl;
        }

        /// <summary>
        /// Fills a DataTable through the factory's data adapter. Because the connection is already
        /// open, Fill leaves it open afterwards.
        /// </summary>
        public DataTable Query(DbCommand sql)
        {
            DataTable tbl = new DataTable();
            if (cndb.State == ConnectionState.Closed)
            {
                cndb.Open();
            }

            DbDataAdapter dbAdpt = dbFactory.CreateDataAdapter();
            sql.Connection = cndb;
            sql.Transaction = DataBaseConnect.ActiveTransaction != null ? DataBaseConnect.ActiveTransaction : null;
            dbAdpt.SelectCommand = sql;
            dbAdpt.Fill(tbl);
            return tbl;
        }

        /// <summary>
        /// type lists the joins to include as comma-separated aJoin keys, or "NONE" for none.
        /// aparams become the where conditions.
        /// </summary>
        public DataTable GetList(string type, NameValueCollection aparams)
        {
            return Query(getSql(type, aparams));
        }

        /// <summary>
        /// Selects by primary key with no joins. aFilter is still merged in, so a row that falls
        /// outside the filter gives an empty table.
        /// </summary>
        public DataTable one(string id)
        {
          NameValueCollection aparams = new NameValueCollection();
          aparams[pk] = id;
          return Query(getSql("NONE", aparams));
        }

        /// <summary>
        /// Builds SQL only when type is "LRTREE" in any case; any other type leaves the command
        /// text empty. aTreeLeft names the left, right and level columns. A row is listed when its
        /// span lies inside the root copy alias_1. For example, root (1,10) includes a row at (3,4)
        /// and also includes itself.
        /// </summary>
        public DataTable treelist(string rootid, string parentfname, string aTreeLeft, string type)
        {
            string sql_cmd = "";
            string sRootId = "";
            DbCommand cmd = this.dbFactory.CreateCommand();
            if (type.ToUpper().Equals("LRTREE"))
            {
                string[] leftright = aTreeLeft.Split(new char[]{','});
                // With no rootid, the root is the row whose third named column equals 1, so
                // aTreeLeft then needs three names. With a rootid, the root is matched by pk and
                // two names are enough.
                sRootId = string.IsNullOrEmpty(rootid) ? string.Format(" AND {0}_1.{1} = 1 ", alias(), leftright[2]) : string.Format(" AND {0}_1.{1}=@treerootid ", alias(), this.pk);
                sql_cmd = " select ";
                sql_cmd = sql_cmd + makeoutputfields("") + " from " + entityname + " as " + alias()+"_1 \n\t";
                sql_cmd = sql_cmd + " inner join " + entityname + " as " + alias() + " on ( ";
                sql_cmd = sql_cmd + alias() + "." + leftright[0] + " >= " + alias() + "_1." + leftright[0] + " AND " + alias() + "." + leftright[1] + " <= " + alias() + "_1." + leftright[1];
                sql_cmd = sql_cmd + " ) ";
                // Filter conditions are qualified with alias() rather than alias_1, so they apply
                // to the listed rows, not to the root.
                sql_cmd = sql_cmd + " \n\t" + this.makewhere(ref cmd,new NameValueCollection(),this.aFilter) + "  \n\t" + sRootId + " " + makesort();
                if (!string.IsNullOrEmpty(rootid))
                {
                    AddToDbCommand(ref cmd, "treerootid", rootid);
                }
            }
            cmd.CommandText = sql_cmd;
            return this.Query(cmd);
        }

        public DbCommand getSql(string type, NameValueCollection aparams)
        {
            return select(type, aparams);
        }


        /// <summary>
        /// Updates when a SetCmd is given or the key is present. For example, with pk "id",
        /// {name:"a"} inserts and returns the new key, while {id:"5", name:"a"} updates row 5 and
        /// copies "5" into the result. An empty collection returns a table with no columns.
        /// </summary>
        public DataTable Set(NameValueCollection aParams, string SetCmd="")
        {
            bool isinsert = false;
            DataTable tbl = new DataTable();
            if (aParams.Count > 0)
            {
                isinsert = string.IsNullOrEmpty(aParams[pk]) && string.IsNullOrEmpty(SetCmd);
                DbCommand sqlcmd = isinsert ? insert(aParams) : update(aParams, SetCmd);
                tbl.Columns.Add(new DataColumn(pk, Type.GetType("System.String")));
                tbl = Execute(sqlcmd, isinsert);
                if(!isinsert && tbl.Rows.Count>0)
                {
                    // Updates read no identity, so the key from the input is copied into the
                    // result row instead.
                    tbl.Rows[0][pk] = aParams[pk];
                }
            }
            return tbl;
        }

        /// <summary>
        /// Deletes the rows that match every pair, joined with AND. An empty collection deletes
        /// nothing and returns null rather than a table.
        /// </summary>
        public DataTable Del(NameValueCollection aParams)
        {
            DataTable tbl=null;
            if(aParams.Count>0)
            {
                DbCommand sqlcmd = delete(aParams);
                tbl = Execute(sqlcmd, false);
            }
            
            return tbl;
        }

        /// <summary>
        /// Deletes by key only; delete does not apply aFilter.
        /// </summary>
        public DataTable DelById(string id)
        {
          NameValueCollection aparams = new NameValueCollection();
          aparams[pk] =  id;
          return Del(aparams);
        }
       
        public DataSet Each(object type, object callback)
        {
            return null;
        }

        /// <summary>
        /// Prefixes the name with "@" and stores the value as a string. The same name added twice
        /// yields two parameters with one name, which is why makewhereparam adds a suffix.
        /// </summary>
        public void AddToDbCommand(ref DbCommand dbCommand, string FieldName, string FieldValue)
        {
            string sParam = "@" + FieldName;
            DbParameter parameter = dbCommand.CreateParameter();
            parameter.ParameterName = sParam;
            parameter.Value = FieldValue;
            dbCommand.Parameters.Add(parameter);
        }

        private DbCommand insert(NameValueCollection afields)
        {
            string sql_cmd = " insert into " + entityname;
            string fls = "(";
            string vals = " values (";
          
            DbCommand sql = this.dbFactory.CreateCommand();
             
            // total is the last index, so a separator follows every key except the last. With keys
            // {id, name, age} and pk "id", the lists become "(name, age )" and "(@name, @age )".
            int total = afields.Count-1;
            // An empty collection yields null; Set never calls this with zero keys.
            if (total < 0) return null;
            int count = 0;
           
            foreach (string key in afields)
            {
               if (!key.Equals(pk))
               {
                   fls = fls + key;
                   fls = fls + ((count < total) ? ", " : "");
                   vals = vals + string.Format("@{0}", key);
                   vals = vals + ((count < total) ? ", " : "");
               }
               ++count;
            }

            // A key that comes last leaves a separator behind.
            fls = fls.TrimEnd(',', ' ') + " ) ";
            vals = vals.TrimEnd(',', ' ') + " )";
            sql_cmd = sql_cmd + fls + vals;
            sql.CommandText = sql_cmd;

            foreach (string key in afields)
            {               
               AddToDbCommand(ref sql, key, afields[key]);                                             
            }
                      
            return sql;
        }

        private DbCommand update(NameValueCollection afields,string SetCmd="")
        {
            DbCommand sql = this.dbFactory.CreateCommand();
            string sql_cmd = string.Format("update {0} SET ", entityname);

            if (string.IsNullOrEmpty(SetCmd))
            {
                int total = afields.Count - 1;
                int count = 0;
                foreach (string key in afields)
                {
                    if (!key.Equals(pk))
                    {
                        sql_cmd = sql_cmd + string.Format("{0} = @{0}", key);
                        sql_cmd = sql_cmd + ((count < total) ? ", " : "");
                        AddToDbCommand(ref sql, key, afields[key]);
                    }
                    ++count;
                }
                // A key that comes last leaves a separator behind.
                sql_cmd = sql_cmd.TrimEnd(',', ' ');
            }
            else
            {
                sql_cmd += SetCmd;
                // Each @name in SetCmd is bound to afields[name]; for example, "hits = hits +
                // @step" binds step. The pattern matches only letters and underscores, so
                // parameter names used in SetCmd must be made of those characters.
                Regex rx = new Regex(@"@([_a-zA-Z]+)");
                foreach (Match m in rx.Matches(SetCmd))
                {
                    AddToDbCommand(ref sql, m.Value.Substring(1), afields[m.Value.Substring(1)]);
                }
              }
            sql_cmd = sql_cmd + string.Format(" where {0} = @{0}",pk);
            AddToDbCommand(ref sql,pk,afields[pk]);
            sql.CommandText = sql_cmd;
            return sql;
        }

        private DbCommand delete(NameValueCollection afields)
        {
            DbCommand sql = this.dbFactory.CreateCommand();
            string sql_cmd = string.Format("delete from  {0}  where 1 = 1 ", entityname);
           
            foreach (string key in afields)
            {
                sql_cmd = sql_cmd + string.Format("AND ({0} = @{0})", key);
                AddToDbCommand(ref sql, key, afields[key]);
            }
            sql.CommandText = sql_cmd;
            return sql;
        }

        /// <summary>
        /// Qualifies bare field names with alias() and keeps entries that contain "(" or "." as
        /// given. With alias t, "id,count(*),u.name" becomes "t.id,count(*),u.name", and an empty
        /// or "*" list becomes "t.*". For each join named in jointype, that entity's own output
        /// fields, qualified by its own alias, are appended after a comma.
        /// </summary>
        private string makeoutputfields(string jointype)
        {
           string ofields = string.Empty; 
           if (!string.IsNullOrEmpty(aOutFields) && !aOutFields.Equals("*"))
           {
              string[] flds = aOutFields.Split(new char[]{','});
              int count = 0;
              int total = flds.Length;
              foreach (string tmp in flds)
              {
                 if (!tmp.Contains("(") && !tmp.Contains("."))
                 {
                     ofields = ofields + alias() + "." + tmp;
                 }
                 else
                 {
                     ofields = ofields + tmp;
                 }
                 ofields = ofields + ((count < total - 1) ? "," : "");
                  ++count;
              }
           }
           else
           {
               ofields = ofields + alias() + ".*";
           }

           if (!jointype.Equals("NONE") && !string.IsNullOrEmpty(jointype))
           {
               string[] jfields = jointype.Split(new char[]{','});
               if (jfields.Length != 0)
               {
                   foreach (string tmp in jfields)
                   {
                       // A name that is not in aJoin reads null and is skipped by the
                       // null-conditional access.
                       SortedList jentity = (SortedList)aJoin[tmp];
                       Entity en = (Entity)jentity?["entity"];
                       if (en != null && !string.IsNullOrEmpty(en.aOutFields))
                       {
                           ofields = ofields + "," + en.makeoutputfields("");
                       }
                   }
               }
           }
           return ofields;
        }

        /// <summary>
        /// Emits one left join for each listed key found in aJoin, in the order jointype gives. The
        /// join matches this.alias().byfields[0] to the joined alias().byfields[1], so byfields
        /// needs two entries. For example, users joined to orders by {"id","user_id"} gives " left
        /// join orders on ( 1 = 1  AND users.id = orders.user_id) ". Unknown keys are skipped.
        /// </summary>
        private string makejoin(string jointype)
        {
          string sjoin = string.Empty;
          if(this.aJoin.Count>0 && !jointype.Equals("NONE") && !string.IsNullOrEmpty(jointype))
          {
            string[] jnfield = jointype.Split(new char[]{','});
            if(jnfield.Length != 0)
            {
              foreach(string tmp in jnfield)
              {
                SortedList jentity = (SortedList)aJoin[tmp];
                if(jentity != null)
                {
                    Entity joinEntity = (Entity)jentity["entity"];
                    ArrayList fieldkeys = (ArrayList)jentity["byfields"];
                    if(joinEntity != null && fieldkeys.Count > 0)
                    {
                        sjoin = sjoin + " left join " + joinEntity.entityname;
                        sjoin = sjoin + ((!string.IsNullOrEmpty(joinEntity._alias)) ? " as " + joinEntity._alias : "");
                        sjoin = sjoin + " on ( 1 = 1 ";
                        sjoin = sjoin + " AND " + this.alias() + "." + fieldkeys[0] + 
                        " = " + joinEntity.alias() + "." +  fieldkeys[1];
                        sjoin = sjoin + ") \n\t";
                    }
                }
              }
            }
          }
          return sjoin;
        }

        private string makewhereparam(ref DbCommand cmd, string key, string value)
        {
            string[] fields = key.Split(new char[]{'$'});
            // A key with fewer parts takes the default group operator and comparison.
            if (fields.Length > 1 && fields.Length < 4) Array.Resize(ref fields, 4);
            string csql = string.Empty;
            string paramName = fields[0];
            // A field that is already a parameter, e.g. both ends of a range, gets a parameter of its own.
            if (cmd.Parameters.Contains("@" + paramName)) paramName = paramName + cmd.Parameters.Count;
            fields[0] = fields[0].Contains(".") ? fields[0] : string.Format("{0}.{1}", alias(), fields[0]);
            AddToDbCommand(ref cmd, paramName, value);

            if(fields.Length==1)
            {
                csql = csql + string.Format("@#@AND ({0} = @{1}) ",fields[0] ,paramName);
            }
            else
            {
                csql = csql + string.Format("{0}@#@ ", fields[1]) + ((string.IsNullOrEmpty(fields[2])) ? " AND " : fields[2] + " ");
                csql = csql + " ( " + fields[0] + " " + ((string.IsNullOrEmpty(fields[3]) ? "= " : fields[3]));
                csql = csql + " @" + paramName + " )";
            }

            return csql;
        }
       
        /// <summary>
        /// aparams must not be null. The filter is merged into aparams in place, so the caller's
        /// collection keeps the filter keys afterwards. Conditions are grouped by group name, and
        /// an empty group name becomes "NONE". Groups are appended in SortedList key order, not in
        /// parameter order; for example, group "G" comes before "NONE".
        /// </summary>
        private string makewhere(ref DbCommand cmd,NameValueCollection aparams ,NameValueCollection afilter)
        {
            string sql = string.Empty;
            if(afilter!=null)    //带过滤条件
              DataMap.Merge(aparams,afilter);
            sql = " where 1 = 1 ";
            if (aparams.Count <= 0) // no param return 
                return sql;

            SortedList sl_cond=new SortedList() ;
            
            // split to opr aggregate
            foreach (string key in aparams)
            {
              string value = aparams[key];
              string[] cond_param = makewhereparam(ref cmd,key,value).Split(new string[]{"@#@"},StringSplitOptions.None);
              string oprkey = string.IsNullOrEmpty(cond_param[0]) ? "NONE":cond_param[0];
              string condition =  cond_param[1];
              if(sl_cond[oprkey]==null)
                sl_cond[oprkey]=new ArrayList();
              ((ArrayList)sl_cond[oprkey]).Add(condition);
            }

            foreach (string oprkey in sl_cond.Keys)
            {
              ArrayList aslist = (ArrayList)sl_cond[oprkey];
              for (int count = 0; count <= aslist.Count - 1; count++)
              {
                sql = sql + (string)aslist[count] + " \n\t";
              }
            }
          return sql;
        }

        /// <summary>
        /// Uses the same qualification rule as makeoutputfields. For example, "name,u.age" with
        /// alias t gives " group by t.name,u.age".
        /// </summary>
        private string makegroupby()
        {
            string sql = String.Empty;
            if (String.IsNullOrEmpty(aGroupBy)) return sql;
            sql = " group by ";
           
            string[] groupfs = aGroupBy.Split(new char[]{','});
            int count = 0;
            int total = groupfs.Length;
            foreach (string tmp in groupfs)
            {
                if(!tmp.Contains("(") && !tmp.Contains("."))
                {
                    sql = sql + string.Format("{0}.{1}",alias(), tmp);
                }
                else
                {
                    sql = sql + tmp;
                }
                sql = sql + ((count < total - 1) ? "," : "");
                ++count;
            }
            return sql;
        }
        
        /// <summary>
        /// "name desc,u.id" with alias t gives " order by t.name desc,u.id", because an entry
        /// containing no "(" or "." is prefixed whole.
        /// </summary>
        private string makesort()
        {
            string sql = string.Empty;
            if (String.IsNullOrEmpty(aSort)) return sql;
            sql = " order by ";

            string[] sortfs = aSort.Split(new char[]{','});
            int count = 0;
            int total = sortfs.Length;
            foreach (string tmp in sortfs)
            {
                if(!tmp.Contains("(") && !tmp.Contains("."))
                {
                    sql = sql + string.Format("{0}.{1}", alias(), tmp);
                }
                else
                {
                    sql = sql + tmp;
                }
                sql = sql + ((count < total - 1) ? "," : "");
                ++count;
            }
            return sql;
        }

        private string makeexists()
        {
            return string.Empty;
        }

        private DbCommand select(string type, NameValueCollection aparams)
        {
            DbCommand sqlcmd = this.dbFactory.CreateCommand();
            string sql_cmd = string.Empty;

            sql_cmd = " select ";
            sql_cmd = sql_cmd + makeoutputfields(type)+" from "+ string.Format("{0} as {1} \n\t", entityname,alias());
            sql_cmd = sql_cmd + makejoin(type) + " \n\t" + makewhere(ref sqlcmd, aparams, aFilter) + " \n\t " + makeexists();
            sql_cmd += makegroupby();
            sql_cmd += makesort();
            sqlcmd.CommandText = sql_cmd;
            return sqlcmd;
        }

        /// <summary>
        /// Returns a command bound to this entity's connection, or null when none is set. The
        /// command can then be filled and passed to Query or Execute.
        /// </summary>
        public DbCommand GetDbCommand()
        {
            if (cndb != null)
            {
               return cndb.CreateCommand();
            }
            return null;
        }

        /// <summary>
        /// This object is the same one held by every entity that uses the same provider and
        /// connection string.
        /// </summary>
        public DbConnection GetDbConnection
        {
            get { return cndb; }
        }
    }
}
