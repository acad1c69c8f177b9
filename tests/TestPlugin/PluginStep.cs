using brarorio.jsonrpc.dsl.Core;

namespace TestPlugin
{
    /// <summary>A flow step from a plugin: writes the name of its assembly to the output.</summary>
    public class PluginStep : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            context.SetValue("plugin", GetType().Assembly.GetName().Name, typeOfContext.Output);
        }
    }
}
