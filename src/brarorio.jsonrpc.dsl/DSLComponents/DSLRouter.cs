/*
 * Picks which child activities run next in a workflow by filtering the list that
 * base.GetNextActivity returns down to children with a chosen DisplayName. DSLRouter evaluates
 * each route's expression against values read from the data context and keeps the child named by
 * the first route that holds, falling back to a route without an expression.
 * DSLEndpointRouterActivity keeps the child named after the JSON-RPC method name and throws when
 * none matches.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLRouter : DSLBaseActivity
    {

        /// <summary>
        /// Поиск выходного терминала для роутера
        /// </summary>
        /// <param name="_context"></param>
        /// <returns></returns>
        private string GetTerminal(DSLDataContext _context)
        {
            string sTerminal = string.Empty;
            string defTerminal = string.Empty;
            if (Properties["routes"].Values.Count() > 0)
            {
                foreach (mnField f in Properties["routes"].Values.Values)
                {
                    string sKey = f.Values["name"].Value;
                    string sExpr = f.Values["expression"].Value;
                    if (logger != null) logger.Log(LogLevel.Debug, "key=" + sKey + ", expression=" + sExpr + ", start ");
                    // A route whose expression lacks "$." becomes the default; with several such
                    // routes the last one seen wins.
                    if (sExpr.Contains("$."))
                    {
                        try
                        {
                            bool bRes = CalcTerminal(sExpr, _context);
                            if (logger != null) logger.Log(LogLevel.Debug, $"key={sKey}, expression={sExpr}, result({bRes}) ");
                            if (bRes)
                            {
                                sTerminal = sKey;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing expression is only logged, so the loop moves on to the
                            // next route.
                            if (logger != null) logger.Log(LogLevel.Error, "key=" + sKey + ", expression=" + sExpr + ", error[" + e.StackTrace + "] ");
                        }
                    }
                    else
                    {
                        defTerminal = sKey;
                    }
                }
            }

            // Example: route A "{$.x$} > 5" and route B with a plain expression; with x = 3, A is
            // false, so B is returned. With no default route, the result is an empty string.
            if (string.IsNullOrEmpty(sTerminal)) sTerminal = defTerminal;
            if (logger != null) logger.Log(LogLevel.Debug, $" Default Terminal { sTerminal } ");
            return sTerminal;
        }


        private bool CalcTerminal(string expr, DSLDataContext _context)
        {
            // The lazy match captures each "{$...$}" placeholder on its own.
            Regex re = new Regex(@"({\$.*?\$})");
            DataTable dt = new DataTable();
            var matches = re.Matches(expr);
            // Placeholders become backtick-quoted column names, so "{$.a$} = 1" is filtered as
            // "`$.a` = 1" against a column named "$.a".
            string sExpr = expr.Replace("{$", "`$").Replace("$}", "`");
            if (matches.Count > 0)
            {
                foreach (Match mValue in matches)
                {
                    // A value used more than once in the expression has one column.
                    string column = mValue.Value.Replace("{$", "$").Replace("$}", "");
                    if (!dt.Columns.Contains(column))
                        dt.Columns.Add(column);
                }
                var dr = dt.NewRow();
                foreach (Match mValue in matches)
                {
                    JToken jt = _context.GetJToken(mValue.Value.Replace("{$", "$").Replace("$}", ""));
                    // A scalar keeps its raw value, an object or array is stored as JSON text, and
                    // a missing token becomes DBNull.
                    if (jt != null)
                    {
                        dr[mValue.Value.Replace("{$", "$").Replace("$}", "")] = jt is JValue ? ((JValue)jt).Value : jt.ToString();
                    }
                    else dr[mValue.Value.Replace("{$", "$").Replace("$}", "")] = DBNull.Value;

                }
                dt.Rows.Add(dr);
                // The table holds one row, so any returned row means the expression is true.
                var arr = dt.Select(sExpr);
                if (arr.Length > 0) return true;
            }

            // An expression with "$." but no braced placeholder always evaluates to false.
            return false;
        }

        // Переопределить возврат дочерних процессов - 
        // фильтр только для того дочернего процесса, terminal name которого совпадает с output expression
        public override DSLBaseActivity[] GetNextActivity()
        {
            string terminal = GetTerminal(DataContext);
            var res = base.GetNextActivity();
            var routed = res.Where(p => p.DisplayName == terminal).ToArray();
            // Returns null rather than an empty array when no child carries the chosen terminal
            // name.
            if (routed.Length == 0) return null;
            return routed;
        }
    }
    [Serializable]
    public class DSLEndpointRouterActivity : DSLBaseActivity
    {
        public override DSLBaseActivity[] GetNextActivity()
        {
            string smethod = DataContext.GetJsonRpcMethodName();
            var res = base.GetNextActivity();
            var routed = res.Where(p => p.DisplayName == smethod).ToArray();
            if (routed.Count() <= 0) throw new Exception("Endpoint Not Found. Entry name = " + smethod);
            return routed;

        }
    }
}
