namespace brarorio.jsonrpc.dsl.Core
{
    public interface IDSLActivity
    {
    }
}
