using System;
using System.Text;

namespace brarorio.jsonrpc.dsl.Core
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// The message of the exception and of each inner one, in order.
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" => ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        public static string ToLogString(this Exception ex, string stackTrace)
        {
            return ex.GetAllMessages() + Environment.NewLine + ex.StackTrace + Environment.NewLine + stackTrace;
        }
    }
}
