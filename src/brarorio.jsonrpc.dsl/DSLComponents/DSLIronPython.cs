/*
 * Runs a user-supplied IronPython script as a DSL activity. Each run creates an engine and a fresh
 * scope, then copies the INPUT rows of Params into that scope. It then executes the script and
 * collects the OUTPUT rows into a JSON object. That object is stored in the data context under the
 * name held by the Output property.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using IronPython.Hosting;
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Newtonsoft.Json.Linq;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLIronPython : DSLBaseActivity
    {
        [NonSerialized]
        private ScriptEngine engine = null;
        [NonSerialized]
        private CompiledCode source = null;
        protected override void InternalExecute(DSLDataContext context)
        {
            engine = Python.CreateEngine();
			ExecuteScript(); 
        }
		
		private void ExecuteScript()
		{
			ScriptScope scope = engine.CreateScope();
			// установка параметров входных и выходных переменных
			var sscript = this.Properties["Script"].Value;
			var sout = this.Properties["Output"].Value;
			// The script is compiled only on the first run and the compiled code is then reused,
			// so changing the Script property afterwards does not affect this instance.
			if(source == null)
			{
				source = engine.CreateScriptSourceFromString(sscript).Compile();
			}
			// Inputs must be in the scope before Execute and outputs are read only after it, so
			// these three steps must stay in this order.
			SetValuesScope(scope);
			source.Execute(scope);
			DataContext.SetValue(sout, GetValuesScope(scope), typeOfContext.Result);
		}
		
        private void ExecuteMethod()
        {
        }
		
        private void ExecuteInstance()
        {
        }

        private void SetValuesScope(ScriptScope scope)
        {
            mnField frow = this.Properties["Params"];
            if (this.Properties["Params"].Values.Count > 0)
            {
                foreach (var value in frow.Values.Values)
                {
                    // нужны только INPUT
                    if (value.Values["paramtype"].Value.Contains("INPUT"))
                    {
                        // Because the test uses Contains, a paramtype that includes both INPUT and
                        // OUTPUT is set here and also read back by GetValuesScope after the run.
                        scope.SetVariable(value.Values["name"].Value, ValueTypeConvert(GetValue(value.Values["value"].Value), value.Values["type"].Value));
                    }
                }
            }
        }

        private JToken GetValuesScope(ScriptScope scope)
        {
            JObject _retVal = new JObject();
            mnField frow = this.Properties["Params"];
            if (this.Properties["Params"].Values.Count > 0)
            {
                foreach (var value in frow.Values.Values)
                {
                    // нужны только OUTPUT
                    if (value.Values["paramtype"].Value.Contains("OUTPUT"))
                    {                        
						var key = value.Values["name"].Value;
                        _retVal[key] = new JValue(scope.GetVariable(key));
                    }
                }
            }
            return _retVal;
        }

    }
}
