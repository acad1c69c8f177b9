namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// A pooled connection as the resource pool holds it.
    /// </summary>
    public class objConnect<T>
    {
        public T connection;

        public objConnect(T connection)
        {
            this.connection = connection;
        }
    }
}
