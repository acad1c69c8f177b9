namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// Base of the connectors that plugins hand in. BinContainer finds a subclass by the name in an
    /// entry's ProviderName and calls its static Instance() for the object that makes the connections.
    /// </summary>
    public abstract class DSLConnector : IDSLConnector
    {
        public abstract object CreateConnection(string connectionString);
    }
}
