/*
 * Walks a flow from StartActvity, running each activity on the shared context and moving on to its
 * first Next. It can also save and load itself as XML, in the same way as DSLWSActivity.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zingy.helpers;
using System.Xml.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
  [Serializable]
  public class DSLEndPoint : DSLBaseActivity
  {
    public DSLBaseActivity StartActvity { get; set; }

    protected override void InternalExecute(DSLDataContext context)
    {
      // StartActvity must be set before execution. Each step passes in arguments, ProcessId and
      // Measure before the activity runs.
      var item = StartActvity;
      do
      {
        item.SetInArguments(context);
        item.ProcessId = ProcessId;
        item.Measure = Measure;
        item.Execute(context);
        var nexts = item.Next;
        // nexts[0] may be null, as when DSLTry returns {null}, and that ends the loop. The loop
        // also ends on a context error or when the next item IsFinish, so a finishing item is
        // never executed here.
        if (nexts != null && nexts.Length > 0)
          item = nexts[0];
        else
          item = null;

      } while (item != null && (!context.IsError && !item.IsFinish));
    }

    public void Serialize(string filename)
    {
      var serializer = new XmlSerializer(typeof(DSLEndPoint));
      using (Stream writer = new FileStream(filename, FileMode.Create))
      {
        serializer.Serialize(writer, this);
      }
    }

    public static DSLEndPoint DeSerialize(string filename)
    {
      DSLEndPoint res = null;
      var serializer = new XmlSerializer(typeof(DSLEndPoint));

      using (Stream writer = new FileStream(filename, FileMode.Open))
      {
        res = (DSLEndPoint) serializer.Deserialize(writer);
      }

      return res;
    }

    public override void SetCustomProperties(string value)
    {
      throw new NotImplementedException();
    }
  }
}
