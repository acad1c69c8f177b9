namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// Makes the connections that BinContainer pools for an MQ environment entry.
    /// </summary>
    public interface IDSLConnector
    {
        object CreateConnection(string connectionString);
    }
}
