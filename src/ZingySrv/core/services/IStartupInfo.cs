using System.Collections.Generic;
using brarorio.dsl.bin;
using ZingySrv.settings;

namespace ZingySrv.core.services
{
    /// <summary>
    /// What Startup built: the bin, the node's info, the settings and the gates.
    /// </summary>
    public interface IStartupInfo
    {
        BinContainer appBin { get; }
        AppInfo appInfo { get; }
        AppSetting appsetting { get; }
        Dictionary<string, ZingyGateHandler> gates { get; }
    }
}
