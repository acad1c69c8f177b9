using System.Collections.Generic;
using brarorio.dsl.bin;
using ZingySrv.settings;

namespace ZingySrv.core.services
{
    public class StartupInfo : IStartupInfo
    {
        public BinContainer appBin { get; set; }
        public AppInfo appInfo { get; set; }
        public AppSetting appsetting { get; set; }
        public Dictionary<string, ZingyGateHandler> gates { get; set; }
    }
}
