/*
 * Enumerates three execution modes: a whole script, a method, or an instance method.
 */
namespace brarorio.jsonrpc.dsl.DSLComponents
{
    enum IronPythonExecute
    {
        ExecuteScript,
        ExecuteMethod,
        ExecuteInstanceMethod
    }

}
