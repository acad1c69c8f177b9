/*
 * Opens a try block. Executing it pushes this activity onto the context's TryCatch stack, and
 * choosing the next activity then depends on whether DataContext is in error.
 */
using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zingy.helpers;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
    [Serializable]
    public class DSLTry : DSLBaseActivity
    {
        public override void SetCustomProperties(string value)
        {
            throw new System.NotImplementedException();
        }

        protected override void InternalExecute(DSLDataContext context)
        {
            SetInArguments(context);
            context.TryCatch.Push(this);
        }

        /// <summary>
        /// With no error, the first successor runs. With an error and at least two successors, the
        /// error is logged and cleared, and the second successor runs as the catch branch. With an
        /// error and only one successor, it returns {null}, which stops a DSLEndPoint walk.
        /// </summary>
        public override DSLBaseActivity[] GetNextActivity()
        {
            var nexts = base.GetNextActivity();
            if (DataContext.IsError)
            {
                logger?.LogError(DataContext.MessageError);
                if (nexts.Length > 1)
                {
                    DataContext.IsError = false;
                    DataContext.MessageError = string.Empty;
                    return new DSLBaseActivity[] {nexts[1]};
                }
                else
                {
                    return new DSLBaseActivity[] {null};
                }
            }

            return new[] {nexts[0]};
        }
    }
}
