namespace MeltetixDmgr.Common
{
    public enum ActionType
    {
        Status,
        Add,
        ServerAdd,
        GetInfo
    }
}
