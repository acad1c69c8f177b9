/*
 * Declares an activity class that adds nothing to DSLBaseActivity.
 */
using brarorio.jsonrpc.dsl.Core;


namespace brarorio.jsonrpc.dsl.DSLComponents
{
  public class DSLOdbc : DSLBaseActivity
  {
  }
}
