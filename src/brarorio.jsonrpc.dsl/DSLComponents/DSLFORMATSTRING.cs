/*
 * Formats text for a DSL activity: it reads a pattern and an output name from Properties, resolves
 * each Params entry through GetValue, fills the pattern with string.Format and stores the text as
 * a JValue under the output name in DataContext.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLFORMATSTRING : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            try
            {

                string pattern = Properties["pattern"].Value;
                string output = Properties["Output"].Value;

                // Arguments follow the enumeration order of the Params values, so {0} takes the
                // first; a placeholder index past the count makes string.Format throw
                // FormatException.
                var result = FormatString(pattern, GetParams().ToArray());

                DataContext.SetValue(output, result);
            }
            catch (Exception ex)
            {
                logger?.LogError("exec " + this.GetType().FullName.ToString() + " " + ex.Message + " ");
                throw ex;
            }
        }

        private JValue FormatString(string pattern, object[] list)
        {
            var result = string.Format(pattern, list);
            logger?.LogDebug(result);
            return new JValue(result);
        }

        private List<object> GetParams()
        {
            var values = new List<object>();
            var paramsField = Properties["Params"];
            // With no entries the list stays empty, so only a pattern without placeholders can
            // succeed.
            if (Properties["Params"].Values.Count > 0)
            {
                foreach (mnField par in paramsField.Values.Values)
                {
                    values.Add(GetValue(par.Values["Value"].Value));
                }
            }
            return values;
        }

    }
}
