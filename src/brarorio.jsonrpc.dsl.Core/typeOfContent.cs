namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// How initDataGramm parses a request body.
    /// </summary>
    public enum typeOfContent
    {
        None,
        Agnostic,
        Json,
        JsonRPC
    }
}
