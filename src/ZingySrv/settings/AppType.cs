namespace ZingySrv.settings
{
    public enum AppType
    {
        node
    }
}
