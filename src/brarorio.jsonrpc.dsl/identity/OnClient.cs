/*
 * Callback signature carrying a user id and an error text.
 */
namespace brarorio.jsonrpc.dsl.identity
{

    public delegate void OnClient(string userid, string error);

}
