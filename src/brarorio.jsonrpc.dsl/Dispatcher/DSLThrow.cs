/*
 * Turns a flow step into a failure by raising an exception built from its ErrorCode and
 * ErrorMessage properties.
 */
using System;
using Newtonsoft.Json.Linq;
using Zingy.helpers;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.Dispatcher
{
  [Serializable]
  public class DSLThrow : DSLBaseActivity
  {
    public override void SetCustomProperties(string value)
    {
      throw new NotImplementedException();
    }

    protected override void InternalExecute(DSLDataContext context)
    {
      SetInArguments(context);
      // A null value becomes empty. For example, code "E1" with a null message gives: ErrorCode =
      // E1, "".
      string errorCode = GetValue(Properties["ErrorCode"].Value) ?? "";
      string errorMessage = GetValue(Properties["ErrorMessage"].Value) ?? "";

      throw new Exception($"ErrorCode = {errorCode}, \"{errorMessage}\" ");
    }
    
    
  }
}
