/*
 * Runs a SQL command as a DSL activity and writes the result into the local data context.
 * InternalExecute reads the CommandType and DataSource properties and resolves the connection
 * string and provider through GetResourceString. A flow event opens its own connection; otherwise
 * the connection comes from binContainer's resource pool. The QUERY, SCALAR and EXECNONQUERY paths
 * each build a command, bind parameters through ParametersAdd, and store their result at the
 * Output path. In flow-event mode, QUERY instead hands every row, in a cloned context, to
 * OnExecuteByEvent.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
  [Serializable]
  public class DSLSql : DSLBaseActivity
  {
    /// <summary>
    /// Set together with _ProviderName in InternalExecute before any connection is created; both
    /// connection factories throw if either is empty.
    /// </summary>
    private string ConnectionString = string.Empty;
    private string _ProviderName = string.Empty;

    /// <summary>
    /// Tries the brarorio provider factory first and falls back to
    /// System.Data.Common.DbProviderFactories when that yields null; throws only if the fallback
    /// also yields null.
    /// </summary>
    private object CreateConnection()
    {
      DbConnection cn = (DbConnection)CreateConnectionCore();
      if (cn == null)
      {
        cn = (DbConnection)CreateConnectionNet();
        if (cn == null) throw new Exception($"Error create connection DBProvider = {_ProviderName} ");
      }
      return cn;
    }

    /// <summary>
    /// Any exception from factory lookup, ConnectionString assignment or Open is caught here. The
    /// result is null only when no connection object was created, which is what lets
    /// CreateConnection fall back.
    /// </summary>
    private object CreateConnectionCore()
    {
      DbConnection cn = null;
      if (string.IsNullOrEmpty(ConnectionString)) throw new Exception($"Не задана строка подключения");
      if (string.IsNullOrEmpty(_ProviderName)) throw new Exception($"Не задан провайдер");

      try
      {
        cn = brarorio.srv.dbcommon.DBCommonProviderFactory.GetFactory(_ProviderName).CreateConnection();
        cn.ConnectionString = ConnectionString;
        if (cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken)
        {
          cn.Open();
        }
      }
      catch { }

      return cn;

    }

    /// <summary>
    /// Unlike CreateConnectionCore, exceptions from factory lookup or Open propagate to the caller.
    /// </summary>
    private object CreateConnectionNet()
    {
      DbConnection cn = null;
      if (string.IsNullOrEmpty(ConnectionString)) throw new Exception($"Не задана строка подключения");
      if (string.IsNullOrEmpty(_ProviderName)) throw new Exception($"Не задан провайдер");
      cn = System.Data.Common.DbProviderFactories.GetFactory(_ProviderName).CreateConnection();
      cn.ConnectionString = ConnectionString;
      if (cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken) cn.Open();
      return cn;
    }

    /// <summary>
    /// Matching is case-insensitive, but the parts are taken from the original string.
    /// "$.resource.MainDb" looks up "MainDb" in binContainer and takes its ProviderName and
    /// ConnectionString. "$.settings.db.conn" reads the "db" settings object, takes its
    /// ProviderName, and takes the token "$.conn" as the connection string. Any other "$." path is
    /// read from DataContext with an empty provider. A string without "$." is used as the
    /// connection string as it stands.
    /// </summary>
    private string GetResourceString(out string ProviderName)
    {
      string DataSource = base.DataSource;
      ProviderName = string.Empty;
      string[] dataSourceParts = base.DataSource.Split('.');
      if (base.DataSource.ToLower().Contains("$.resource."))
      {
        dynamic resource = this.binContainer.GetValue(dataSourceParts[2]);
        ProviderName = resource.ProviderName;
        DataSource = resource.ConnectionString;
      }
      else if (base.DataSource.ToLower().Contains("$.settings."))
      {
        JObject settings = (JObject)this.binContainer.GetValue(dataSourceParts[2]);
        ProviderName = (string)settings["ProviderName"];
        DataSource = settings.SelectToken($"$.{dataSourceParts[3]}").ToString();
      }
      else if (base.DataSource.ToLower().Contains("$."))
      {
        DataSource = base.DataContext.GetJValue(base.DataSource).ToString();
      }
      return DataSource;
    }

    protected override void InternalExecute(DSLDataContext context)
    {
      DbConnection cn = null;
      // A CommandType other than the three handled in the switch opens the connection but runs no
      // command.
      string CommandType = base.Properties["CommandType"].Value;
      base.DataSource = base.Properties["DataSource"].Value;
      // Must run before a connection is created, because CreateConnection reads both fields set
      // here.
      this.ConnectionString = this.GetResourceString(out this._ProviderName);

      // The pooled connection is keyed by connection string and process id, with CreateConnection
      // passed as the ResourceCreate delegate.
      if (base.IsFlowEvent)
      {
        cn = (DbConnection)this.CreateConnection();
      }
      else
        cn = (DbConnection)binContainer.ResourcePop(this.ConnectionString, base.ProcessId, new ResourceCreate(this.CreateConnection));

      try
      {
        switch (CommandType)
        {
          case "QUERY":
            ExecuteQuery(cn);
            break;
          case "SCALAR":
            ExecuteScalar(cn);
            break;
          case "EXECNONQUERY":
            ExecuteNonQuery(cn);
            break;
        }
      }
      finally
      {
        // A flow event's connection is its own, not the pool's.
        if (base.IsFlowEvent) cn.Close();
      }
    }

    private void ExecuteQuery(DbConnection cn)
    {
      string CommandText = base.Properties["CommandText"].Value;
      string Output = base.Properties["Output"].Value;

      using (var cmd = cn.CreateCommand())
      {
        int numtable = 0;
        cmd.CommandText = CommandText;
        ParametersAdd(cmd);

        // A connection from the pool may have been closed since it was stored, so it is reopened
        // before executing.
        if (cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken)
          cn.Open();

        using (var dr = cmd.ExecuteReader())
        {
          if (base.IsFlowEvent)
          {
            // Each row is dispatched to the first activity in Next, so a flow event needs at least
            // one following activity.
            DSLBaseActivity[] outputBranch = base.Next;
            do
            {
              // Column names are read per result set, since each set can have a different shape.
              var columns = Enumerable.Range(0, dr.FieldCount).Select(dr.GetName).ToList();
              while (dr.Read())
              {
                JObject row = new JObject();

                for (int i = 0; i < dr.FieldCount; i++)
                {
                  row.Add(columns[i], new JValue(dr.GetValue(i)));
                }

                // Each row gets a cloned context, so setting Output for one row does not overwrite
                // it in the context shared by the others.
                DSLDataContext _context = this.DataContext.Clone();
                _context.SetLogger(this.logger);
                _context.SetValue(Output, row, typeOfContext.local);

                this.OnExecuteByEvent?.Invoke(_context, outputBranch[0]);
                if (this.OnExecuteByEvent == null) throw new Exception("Not defined OnExecuteByEcent");

              }
                numtable++;
            } while (dr.NextResult());
            // Set only after every row of every result set has been dispatched.
            this.DataContext.IsCancel = true;
          }
          else
          {
            JArray tables = new JArray();

            // Every result set is read, an empty one too.
            do
            {
              // Для структурированного вывода информации создается массив объектов, каждый объект в
              // поле rows содержит объекты - строки, в собственных полях строим значения строки таблицы.
              //
              // [
              //    {"name": "table_0", "rows":[
              //       {"column1": value1, "column2": value2},
              //       {"column1": value3, "column2": value4} 
              //    ]},
              //    {"name": "table_1", "rows":[
              //       {"column3": value6, "column4": value7},
              //       {"column3": value8, "column4": value9} 
              //    ]} 
              // ]

              var columns = Enumerable.Range(0, dr.FieldCount).Select(dr.GetName).ToList();
              JObject table = new JObject();
              // Result sets are named by position: the first is "table_0", the second "table_1".
              table["name"] = new JValue($"table_{numtable.ToString()}");
              table["rows"] = new JArray();
              // The table is added before its rows are read, so a result set with no rows still
              // appears with an empty "rows" array.
              tables.Add(table);

              while (dr.Read())
              {
                JObject row = new JObject();

                for (int i = 0; i < dr.FieldCount; i++)
                {
                  row.Add(columns[i], new JValue(dr.GetValue(i)));
                }
                ((JArray)table["rows"]).Add(row);

              }
              numtable++;
            } while (dr.NextResult());

            // The whole array is stored once, after the reader has moved past the last result set.
            this.DataContext.SetValue(Output, tables, typeOfContext.local);

          }
        }
      }
    }

    private void ExecuteNonQuery(DbConnection cn)
    {
      string CommandText = base.Properties["CommandText"].Value;
      string Output = base.Properties["Output"].Value;
      JToken returnValue = null;

      using (var cmd = cn.CreateCommand())
      {
        cmd.CommandText = CommandText;
        ParametersAdd(cmd);

        if (cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken)
          cn.Open();

        // ExecuteNonQuery returns the number of affected rows; that count, wrapped as a JValue,
        // becomes Output.
        int num = cmd.ExecuteNonQuery();
        returnValue = new JValue(num);
        this.DataContext.SetValue(Output, returnValue, typeOfContext.local);
      }
    }

    private void ExecuteScalar(DbConnection cn)
    {
      string CommandText = base.Properties["CommandText"].Value;
      string Output = base.Properties["Output"].Value;
      JToken returnValue = null;

      using (var cmd = cn.CreateCommand())
      {
        cmd.CommandText = CommandText;
        ParametersAdd(cmd);

        if (cn.State == ConnectionState.Closed || cn.State == ConnectionState.Broken)
          cn.Open();

        // ADO.NET returns the first column of the first row here, or null when there are no rows,
        // which gives a null JValue.
        object retObject = cmd.ExecuteScalar();

        returnValue = new JValue(retObject);
        this.DataContext.SetValue(Output, returnValue, typeOfContext.local);
      }
    }

    /// <summary>
    /// Each entry under the Params property supplies a name, a value expression and a type. The
    /// expression is resolved by GetValue, converted by ValueTypeConvert to the named type, and
    /// added as a provider-created parameter.
    /// </summary>
    private void ParametersAdd(DbCommand cmd)
    {
      // Logs the whole local context at debug level before binding, showing the values the
      // parameter expressions are resolved against.
      if (this.logger != null)
        this.logger.LogDebug($"Context.local {((JObject)this.DataContext.Local).ToString()}");
      var dataparams = Properties["Params"];

      // With no Params entries, the command runs without parameters.
      if (Properties["Params"].Values.Count > 0)
      {
        foreach (Zingy.helpers.mnField param in dataparams.Values.Values)
        {
          {
            var p = cmd.CreateParameter();

            p.ParameterName = param.Values["name"].Value;
            p.Value = this.ValueTypeConvert(this.GetValue(param.Values["value"].Value), param.Values["type"].Value);
            cmd.Parameters.Add(p);
          }
        }
      }
    }

      
  } // class DSLSql

}
