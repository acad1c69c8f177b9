/*
 * Runs every child activity in parallel, each on its own clone of the context, and gathers their
 * outputs. Each child receives this activity's binContainer, Measure and logger, plus a fresh
 * ProcessId inside its task. After all tasks finish, every clone's Output goes into a JArray in
 * child order, stored at the "Output" path. If any task fails, this activity is marked as failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zingy.helpers;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
  [Serializable]
  public class DSLAsync : DSLBaseActivity
  {
    public override void SetCustomProperties(string value)
    {
      throw new NotImplementedException();
    }

    protected override void InternalExecute(DSLDataContext context)
    {
      var output = Properties["Output"];
      SetInArguments(context);

      try
      {
        var tasks = new List<Task>();
        var taskContext = new ArrayList();

        foreach (var activity in items)
        {
          // The clone is stored in taskContext at the same position as its task in tasks, so each
          // output lines up with its child.
          var localContext = context.Clone();
          taskContext.Add(localContext);
          ((DSLBaseActivity) activity).binContainer = binContainer;
          ((DSLBaseActivity) activity).Measure = Measure;
          ((DSLBaseActivity) activity).SetLogger(logger);
          var task = new Task(() =>
          {
            ((DSLBaseActivity) activity).ProcessId = Guid.NewGuid().ToString("D");
            ((DSLBaseActivity) activity).Execute(localContext);
          });

          task.Start();
          tasks.Add(task);
        }

        // WaitAll throws an AggregateException if any task faulted. That skips output collection,
        // and the catch below records the error.
        Task.WaitAll(tasks.ToArray());
        foreach (var t in tasks)
          logger?.Log(LogLevel.Information, $"{t.IsFaulted}{DisplayName}:{id} - end");

        var arrOut = new JArray();
        foreach (object item in taskContext)
        {
          arrOut.Add(((DSLDataContext) item).Output);
        }

        // The array is written through DataContext, not through the context argument.
        DataContext.SetValue(output.Value, arrOut, typeOfContext.EnvContext);
      }
      catch (Exception ex)
      {
        IsError = true;
        Error = ex.ToLogString(Environment.StackTrace);
      }

      logger?.Log(LogLevel.Information, GetType().FullName.ToString() + DisplayName + ":" + id + " - end");
    }
  }
}
