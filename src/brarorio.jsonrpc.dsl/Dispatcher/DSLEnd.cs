/*
 * Ends a flow. It adds no execution logic beyond the base activity, and SetCustomProperties
 * throws.
 */
using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
  [Serializable]
  public class DSLEnd : DSLBaseActivity
  {
    public override void SetCustomProperties(string value)
    {
      throw new NotImplementedException();
    }
  }
}
