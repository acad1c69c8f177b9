namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// Creates a resource (a connection) when the pool has none.
    /// </summary>
    public delegate object ResourceCreate();
}
