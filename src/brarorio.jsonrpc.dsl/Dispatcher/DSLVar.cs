/*
 * Copies values into the context according to the rows of the Mapping property. Each row names a
 * source scope with a path and a target name with a scope. The value found is deep-cloned and
 * stored privately, or in the output when ToScope is OUTPUT.
 */
namespace brarorio.jsonrpc.dsl.Dispatcher
{
    using System;
    using brarorio.jsonrpc.dsl.Core;
    using Newtonsoft.Json.Linq;
    using Zingy.helpers;

    [Serializable]
    public class DSLVar : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {

            var mapping = Properties["Mapping"];
            foreach (var dr in mapping.Values.Values)
            {
                CopyData(dr, context);
            }
        }

        private void CopyData(mnField fld, DSLDataContext context)
        {
            JToken value = null;
            typeOfContext toScope = typeOfContext.Private;
            string fromScope = fld.Values["FromScope"].Value;
            string from = fld.Values["From"].Value;
            switch (fromScope)
            {
                // DECLARE uses the From text itself as a literal string value.
                case "DECLARE":
                    value = new JValue(from);
                    break;
                case "DATAGRAMM":
                    // DATAGRAMM, ENVIRONMENT and OUTPUT are read with a JSON path through
                    // SelectToken, which yields null when the path matches nothing.
                    value = ((JObject)(context.DataGramm)).SelectToken(from);
                    break;
                case "LOCAL":
                    value = context.GetJToken(from);
                    break;
                case "ENV":
                    value = GetValueJToken(from);
                    break;
                case "ENVIRONMENT":
                    value = ((JObject)(context.Environment)).SelectToken(from);
                    break;
                case "OUTPUT":
                    value = ((JObject)(context.Output)).SelectToken(from);
                    break;
            };

            // Any ToScope other than OUTPUT writes privately. An unknown FromScope leaves value
            // null, and a value is still written.
            if (fld.Values["ToScope"].Value.Equals("OUTPUT"))
                toScope = typeOfContext.Output;

            // DeepClone keeps the target from sharing a token with its source. A missing value is
            // stored as a JSON null.
            if (value != null)
                context.SetValue(fld.Values["To"].Value, value.DeepClone(), toScope);
            else
                context.SetValue(fld.Values["To"].Value, new JValue(value), toScope);
        }
    }

}
