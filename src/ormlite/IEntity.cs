/*
 * Declares the operations that Entity implements. Setters record a table name, key, alias, filter,
 * joins, exists clauses, limit, grouping, sorting and output fields, and each returns an Entity so
 * calls can be chained. The remaining methods build a DbCommand from that recorded state and run
 * it, returning a DataTable or DataSet.
 */
using System.Data;
using System.Collections.Specialized;
using System.Data.Common;
using System.Collections;

namespace ormlite
{
    interface IEntity
    {
        Entity setEntityName(string name, string pk, string alias);
        Entity setFilter(NameValueCollection aFilter);
        Entity addJoin(Entity entity, string[] aByFields, string type);
        Entity addExists(Entity entity, ArrayList aByFields, bool bNot);
        Entity setLimit(int ilim);
        Entity groupBy(string aFields);
        Entity sortBy(string aFields);
        Entity setOutputFields(string aFields);
        Entity Clone();
        DataTable Execute(DbCommand sql,bool bIdentity);
        DataTable Query(DbCommand sql);
        DataTable GetList(string type, NameValueCollection aparams);
        DataTable one(string id);
        DataTable treelist(string rootid, string parentfname, string aTreeLeft, string type);
        DbCommand getSql(string type, NameValueCollection aparams);
        DataTable Set(NameValueCollection aParams, string SetCmd="");
        DataTable Del(NameValueCollection aParams);
        DataTable DelById(string id);
        DataSet Each(object type, object callback);
    }
}   
