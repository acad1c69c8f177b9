namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// Runs a flow from the given activity on its own context.
    /// </summary>
    public delegate void ExecuteByEvent(DSLDataContext context, DSLBaseActivity next);
}
