/*
 * Calls a sub-flow taken from the bin container under the callid property, either once or once for
 * each element of a list. The Params rows are first written into the context as private values.
 * The borrowed activity then gets this call's measure, logger, container and process id and runs
 * on the same context. A finally block pushes it back under the same key, even when execution
 * throws.
 */
namespace brarorio.jsonrpc.dsl.Dispatcher
{
    using System;
    using System.Collections.Generic;
    using brarorio.jsonrpc.dsl.Core;
    using Zingy.helpers;

    [Serializable]
    public class DSLFLowCall : DSLBaseActivity
    {
        void SetParams(DSLDataContext context)
        {

            // Without a Params property, or with an empty one, no values are written.
            if (!Properties.ContainsKey("Params")) return;
            var values = Properties["Params"];

            if (Properties["Params"].Values.Count > 0)
            {
                foreach (var dr in values.Values.Values)
                {
                    var pName = dr.Values["Name"].Value;
                    var pValue = GetValueJToken(dr.Values["Value"].Value);

                    // Values go to the private scope, where the called flow reads them from the
                    // same context.
                    context.SetValue(pName, pValue, typeOfContext.Private);

                }
            }
        }

        protected override void InternalExecute(DSLDataContext context)
        {

            DSLBaseActivity item = null;
            var callId = Properties["callid"];
            var forEachProp = new mnField();
            var forEachItemProp = new mnField();

            if (Properties.ContainsKey("ForEach")) {
                forEachProp = Properties["ForEach"];
                forEachItemProp = Properties["ForEachItem"];
            }

            using (var t = new DSLTimerContext("SetParams " + callId.Value, logger))
                SetParams(context);

            // The activity is taken out of the container for the length of the call, and the
            // finally block below puts it back.
            item = binContainer.Pop(callId.Value);

            item.Measure = this.Measure;
            item.SetLogger(logger);
            
            try
            {

                item.binContainer = binContainer;
                item.SetLogger(logger);
                item.ProcessId = ProcessId;
                item.SetInArguments(context);

                // An empty ForEach path runs the sub-flow once.
                if (string.IsNullOrEmpty(forEachProp.Value))
                {
                    item.Execute(context);
                }
                else {

                    var list = context.GetJList(forEachProp.Value);
                    foreach(var el in list)
                    {
                        // Each element is stored in the datagram under the ForEachItem name before
                        // the run, so the sub-flow sees the current element. The last element
                        // stays there after the loop ends.
                        dynamic dataGramm = context.DataGramm;
                        dataGramm[forEachItemProp.Value] = el;

                        // Each iteration starts with an empty TryCatch stack, so handlers pushed
                        // inside it are dropped, and the caller's stack is restored after the run.
                        var keepstack = context.TryCatch;
                        context.TryCatch = new Stack<object>();
                        item.Execute(context);
                        context.TryCatch = keepstack;

                        // The first failing element stops the loop, and later elements are not
                        // run.
                        if (context.IsError)
                            break;
                    }
                }
            }
            finally {
                using (var t = new DSLTimerContext("binContainer.Push " + callId.Value, logger))
                {
                    binContainer.Push(callId.Value, item);
                };
            }
        }

        /// <summary>
        /// The empty body makes custom property text have no effect on this step.
        /// </summary>
        public override void SetCustomProperties(string value)
        {
            
        }

        public override DSLBaseActivity[] GetNextActivity()
        {
            return base.GetNextActivity();
        }
    }
}
