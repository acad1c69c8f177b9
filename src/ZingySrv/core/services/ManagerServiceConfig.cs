namespace ZingySrv.core.services
{
    public class ManagerServiceConfig
    {
        public AppSetting appSetting { get; set; }
    }
}
