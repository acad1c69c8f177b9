/*
 * Declares a builder class that has only an empty, parameterless constructor.
 */
namespace brarorio.jsonrpc.dsl
{
    public class DslBuilder
    {
        public DslBuilder()
        {
        }
    }
}
