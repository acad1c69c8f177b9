using System;
using System.Diagnostics;
using System.Threading.Tasks;
using App.Metrics;
using brarorio.dsl.bin;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.Dispatcher;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ZingySrv.core
{
    /// <summary>
    /// Runs a gate's flow (the bin's FlowSet entry keyed by the gate's id) for each JSON-RPC request.
    /// </summary>
    public class ZingyGateHandler
    {
        private readonly Gate gate;
        private readonly BinContainer appBin;
        private readonly ILogger logger;
        public Settings settings;
        public IMetricsRoot metrics;

        public ZingyGateHandler(Gate gate, BinContainer appBin, ILogger logger)
        {
            this.gate = gate;
            this.appBin = appBin;
            this.logger = logger;
        }

        public async Task Handle(HttpContext context)
        {
            var watch = Stopwatch.StartNew();
            var processId = Guid.NewGuid().ToString("D");
            var dataContext = DSLDataContext.GetInstance(context);
            dataContext.SetLogger(logger);
            dataContext.cancelToken = context.RequestAborted;
            dataContext.ProcessID = processId;
            SetEnvironment(dataContext);

            var flow = (DSLFlow)appBin.Pop(gate.id);
            string method = null;
            try
            {
                flow.binContainer = appBin;
                flow.SetLogger(logger);
                flow.Measure = metrics.Measure;
                flow.ProcessId = processId;
                flow.SetOutput(dataContext);
                dataContext.initDataGramm(typeOfContent.JsonRPC);
                method = dataContext.GetJsonRpcMethodName();
                flow.Execute(dataContext);
            }
            catch (Exception ex)
            {
                dataContext.IsError = true;
                dataContext.MessageError = ex.GetAllMessages();
                logger?.LogError($"Gate {gate.name}: {dataContext.MessageError}");
            }

            try
            {
                await context.Response.WriteAsync(flow.MakeResponse());
                method = method ?? "";
                metrics.Provider.Timer.Instance(ZingyAppMetrics.GetTimerMetrics(gate.name, method)).Record(watch.ElapsedMilliseconds, TimeUnit.Milliseconds);
                metrics.Measure.Meter.Mark(ZingyAppMetrics.GetMeterJRPCStatus(gate.name, method), dataContext.IsError ? "error" : "success");
            }
            finally
            {
                appBin.Push(gate.id, flow);
                appBin.ResourcePush(processId);
            }
        }

        /// <summary>
        /// What the authorization and permission activities, and DSLFlow.MakeResponse, read from Environment.
        /// </summary>
        private void SetEnvironment(DSLDataContext dataContext)
        {
            var identity = settings.server?.identityprovider;
            var env = (JObject)dataContext.Environment;
            env["identityProviderOn"] = identity?.@default ?? false;
            env["identityProvider"] = new JObject { ["provider"] = identity?.provider, ["connectionString"] = identity?.connectionString };
            env["iss"] = settings.issuer;
            env["aud"] = settings.audience;
            env["sub"] = settings.subject;
            env["secureKey"] = settings.secureKey;
            env["lifeTime"] = settings.lifeTime;
            env["authToken"] = "";
        }
    }
}
