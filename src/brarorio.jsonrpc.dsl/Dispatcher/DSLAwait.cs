/*
 * Runs a chain of child activities one after another on the shared context. It starts at the item
 * keyed by startID and follows the first Next of each item. The walk stops when an item has no
 * non-null next, or after items.Length executions, which bounds a chain that loops back on itself.
 * Any exception, or an error on the item that ran last, becomes this activity's IsError and Error.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
    [Serializable]
    public class DSLAwait : DSLBaseActivity
    {
        public override void SetCustomProperties(string value)
        {
        }

        protected override void InternalExecute(DSLDataContext context)
        {
            var start = DateTime.Now;
            var item = GetItemByKey(startID);
            try
            {
                var count = items.Length;
                var idx = 0;
                // Example with three items A→B→C→A: A, B and C each run once, and the loop stops
                // when idx reaches 3.
                do
                {
                    item.binContainer = binContainer;
                    item.Measure = Measure;
                    item.SetLogger(logger);
                    item.ProcessId = ProcessId;
                    item.Execute(context);
                    var nexts = item.Next;
                    if (nexts != null && nexts.Length > 0 && nexts[0] != null)
                    {
                        item = nexts[0];
                    }
                    else
                        break;
                    idx++;
                } while (idx < count);

                var elapsed = DateTime.Now - start;

                logger?.Log(LogLevel.Information, string.Format("{0} IsError =  {1}: internal await, total time execute {2}", id, item.IsError, (int)elapsed.TotalMilliseconds));
                // Only the item that ran last is checked here; its Error text becomes the thrown
                // message.
                if (item.IsError)
                {
                    throw new Exception(item.Error);
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = ex.ToLogString(Environment.StackTrace);
            }
        }
    }
    
}
