using System;
using System.Threading.Tasks;

namespace brarorio.jsonrpc.dsl.Core
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Runs the task to its end on the calling thread and rethrows its exception.
        /// </summary>
        public static void RunSync(Func<Task> task)
        {
            task().GetAwaiter().GetResult();
        }
    }
}
