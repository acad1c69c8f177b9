namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// What an activity reads from the bin container that runs it: environment entries, flows and pooled resources.
    /// </summary>
    public interface IDSLBinContainer
    {
        object GetValue(string variable);
        DSLBaseActivity GetFlowByID(string id);
        DSLBaseActivity Pop(string flowKey);
        void Push(string flowKey, DSLBaseActivity flow);
        object ResourcePop(string resourceid, string processid, ResourceCreate rescreate);
    }
}
