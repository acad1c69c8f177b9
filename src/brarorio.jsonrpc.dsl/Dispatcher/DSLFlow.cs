/*
 * Runs a chain of activities one after another, starting from Next[0], on one shared data context.
 * Before each step runs, it receives this flow's bin container, measure, logger, process id and an
 * event callback. The walk follows only the first successor, stops after an async step, and ends
 * on an error or a cancel. InternalExecuteByEvent repeats the same walk on the context an event
 * supplies. MakeResponse then builds the JSON-RPC 2.0 reply from DataContext, with a bearer
 * header.
 */
namespace brarorio.jsonrpc.dsl.Dispatcher
{
    using System;
    using brarorio.jsonrpc.dsl.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Primitives;

    [Serializable]
    public class DSLFlow : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            logger?.LogInformation(DisplayName + ":" + id + " - start");

            // Next must hold at least one step. This read sits outside the try block, so a null or
            // empty Next throws to the caller.
            var item = Next[0];
            // The flow's own arguments are set before any child step reads the context.
            SetInArguments(context);
            try
            {                
                using (new DSLTimerContext("!!!DSLFlow " + this.DisplayName, logger))
                    while (item != null && !context.IsError && !context.IsCancel)
                    {
                        // Every setting is copied onto the step just before it runs, so each step
                        // in the chain works with this flow's container, measure, logger and
                        // process id.
                        item.binContainer = binContainer;
                        item.Measure = this.Measure;
                        item.SetInArguments(context);
                        item.SetLogger(logger);
                        logger?.LogInformation("Старт node " + item.DisplayName + " " + item.id + "  ");
                        item.ProcessId = ProcessId;
                        // A step that raises an event later calls back into
                        // InternalExecuteByEvent, which continues the chain on the context it
                        // passes in.
                        item.OnExecuteByEvent = InternalExecuteByEvent;
                        item.Execute(context);

                        // After an error, a popped handler takes the failed step's place, so the
                        // handler's first successor becomes the next item. The loop condition
                        // still checks IsError before that item runs.
                        if (context.IsError)
                        {
                            if (context.TryCatch.Count > 0)
                            {
                                item = (DSLBaseActivity)context.TryCatch.Pop();
                            }
                        }

                        var nexts = item.Next;
                        if (nexts != null && nexts.Length > 0)
                        {
                            // Only the first successor is followed; any further entries in Next
                            // are not walked here.
                            if (!item.IsAsync)
                                item = nexts[0];
                            else
                            {
                                // An asynchronous step goes on by itself; the flow stops here.
                                item = null;
                            }
                        }
                        else
                            item = null;
                    };
            }
            catch (Exception ex)
            {
                // An exception thrown by a step is not passed on. It becomes an error on the
                // context, with the message and stack trace joined by " => ".
                context.IsError = true;
                context.MessageError = ex.Message + " => " + ex.StackTrace;
            };
            logger?.LogInformation(DisplayName + ":" + id + " - end");
        }

        /// <summary>
        /// Performs the same walk as InternalExecute, but starts at the given step on the event's
        /// context. It runs without the timer and without the flow's own SetInArguments.
        /// </summary>
        void InternalExecuteByEvent(DSLDataContext newContext, DSLBaseActivity next)
        {
            logger?.LogInformation(DisplayName + ":" + id + " - start");
            var item = next;
            try
            {

                while (item != null && !newContext.IsError && !newContext.IsCancel)
                {
                    item.binContainer = binContainer;
                    item.Measure = this.Measure;
                    item.SetInArguments(newContext);
                    item.SetLogger(logger);

                    logger?.LogInformation("Старт node " + item.id);
                    item.ProcessId = ProcessId;
                    item.OnExecuteByEvent = InternalExecuteByEvent;
                    item.Execute(newContext);

                    if (newContext.IsError)
                    {
                        if (newContext.TryCatch.Count > 0)
                            item = (DSLBaseActivity)newContext.TryCatch.Pop();
                    }

                    var nexts = item.Next;
                    if (nexts != null && nexts.Length > 0)
                    {
                        if (!item.IsAsync)
                            item = nexts[0];
                        else
                        {
                            // An asynchronous step goes on by itself; the flow stops here.
                            item = null;
                        }
                    }
                    else
                        item = null;
                };
            }
            catch (Exception ex)
            {
                newContext.IsError = true;
                newContext.MessageError = ex.Message + " => " + ex.StackTrace;
            };
            logger?.LogInformation(DisplayName + ":" + id + " - end");
        }

        public override void SetInArguments(DSLDataContext context)
        {
            base.SetInArguments(context);
        }

        /// <summary>
        /// Returns DataContext.Output as a dynamic value, so its shape is only known at run time.
        /// </summary>
        dynamic GetOutputResult()
        {
            return DataContext.Output;
        }

        private void internalSetHeader()
        {
            var httpHeader = DataContext.httpContext.Response.Headers;

            // The header value has the form "Bearer " followed by the environment's auth token.
            httpHeader.Add("Authorization", string.Format("Bearer {0}", DataContext.Environment.authToken));
            
        }

        private string internalReply()
        {
            // An empty or missing rpcID is replaced by a fresh GUID in "D" form: 32 hex digits in
            // hyphenated groups of 8-4-4-4-12.
            var data = new
            {
                jsonrpc = "2.0",
                result = GetOutputResult(),
                id = string.IsNullOrEmpty(DataContext.rpcID) ? Guid.NewGuid().ToString("D") : DataContext.rpcID
            };

            return JsonConvert.SerializeObject(data);
        }

        private string internalError()
        {
            // The error code is always the string "500", and a null message is sent as an empty
            // string.
            var data = new
            {
                jsonrpc = "2.0",
                error = new { code = "500", message = DataContext.MessageError ?? "" },
                id = string.IsNullOrEmpty(DataContext.rpcID) ? Guid.NewGuid().ToString("D") : DataContext.rpcID
            };

            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// The header is set on both paths. DataContext.IsError then decides whether the body
        /// carries the error or the result.
        /// </summary>
        public string MakeResponse()
        {
            internalSetHeader();
            if (DataContext.IsError)
            {
                return internalError();
            }
            else
            {
                return internalReply();
            }
        }
    }
}
