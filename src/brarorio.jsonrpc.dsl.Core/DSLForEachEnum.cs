namespace brarorio.jsonrpc.dsl.Core
{
    public enum DSLForEachEnum
    {
        None
    }
}
