namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// The four stores of a DSLDataContext. The other names in the files stand for the same stores.
    /// </summary>
    public enum typeOfContext
    {
        Locals,
        Env,
        DataGram,
        Output,
        Local = Locals,
        local = Locals,
        Private = Locals,
        udt_js = Locals,
        EnvContext = Env,
        Result = Output
    }
}
