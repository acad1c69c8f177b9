/*
 * Logs the values listed in the Variables property at the level named by the Level property. The
 * From entry in each row is resolved with GetValueJToken, and the results are gathered into one
 * JSON array. The array's text is logged through the optional logger, prefixed with DisplayName.
 */
namespace brarorio.jsonrpc.dsl.Dispatcher
{
    using System;
    using brarorio.jsonrpc.dsl.Core;
    using Newtonsoft.Json.Linq;
    using Microsoft.Extensions.Logging;
    using Zingy.helpers;

    [Serializable]
    public class DSLEventLog : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            var variables = Properties["Variables"];
            var level = Properties["Level"];

            // NONE turns the step off before any value is resolved.
            if (level.Value.Equals("NONE")) return;

            JArray arr = new JArray();
            foreach (var dr in variables.Values.Values)
            {
                
                var from = dr.Values["From"].Value;
                var arg = GetValueJToken(from);

                // An array value is added as a single nested element, not merged, so the log keeps
                // its structure.
                if (arg is JArray)
                {
                    arr.Add(arg);
                }
                else
                    arr.Add(arg);
            }

            string message = arr.ToString();

            // When logger is null, nothing is written at any level.
            switch (level.Value)
            {
                case "TRACE":
                    logger?.LogTrace(DisplayName + " : " + message);
                    break;
                case "DEBUG":
                    logger?.LogDebug(DisplayName + " : " + message);
                    break;
                case "INFORMATION":
                    logger?.LogInformation(DisplayName + " : " + message);
                    break;
                case "WARNING":
                    logger?.LogWarning(DisplayName + " : " + message);
                    break;
                case "ERROR":
                    logger?.LogError(DisplayName + " : " + message);
                    break;
                case "FATAL":
                    logger?.LogCritical(DisplayName + " : " + message);
                    break;
                // Level names are compared case-sensitively, so any other spelling logs nothing.
                default:
                    return;
            }
        }
    }
}
