/*
 * Loads a serialized application container of named environment entries and flow templates from
 * disk, as plain JSON or as Base64 text wrapping BSON depending on a static flag, and then hands
 * out flows and pooled resources to callers. AppRefreshEnvironment overlays environment values
 * from a local config file, then builds message-queue connections into the shared resource pool,
 * then prefills the flow pools, so the environment is final before connections and clones are
 * made. Pop returns either a pooled flow or a fresh deep clone, never the FlowSet template itself,
 * and Push returns flows to their stack. ResourceManagerHelper keeps idle resources in a global
 * stack per resource id and loaned ones in a per-process map, moving them between the two under a
 * lock.
 */
using System.Linq;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using brarorio.jsonrpc.dsl.Core;
using brarorio.jsonrpc.dsl.Dispatcher;
using Microsoft.Extensions.Logging;
using System;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Bson;

namespace brarorio.dsl.bin
{
    [System.Serializable]
    public class BinContainer : IDSLBinContainer
    {
        /// <summary>
        /// One manager per container; every ResourcePop, ResourcePush and connector connection
        /// built in Connectors goes through this instance.
        /// </summary>
        private ResourceManagerHelper resourcemanager = new ResourceManagerHelper();
        /// <summary>
        /// Entries are read by key in AppRefreshEnvironment and Connectors, using "ConnectionType",
        /// "ProviderName", "ConnectionString" and a "table" array of name/value rows.
        /// </summary>
        public Dictionary<string, JObject> Environment { get; } = new Dictionary<string, JObject>();
        /// <summary>
        /// Templates only; Pop and InitPooling deep-clone them so running flows do not share state
        /// with these instances.
        /// </summary>
        public Dictionary<string, DSLFlow> FlowSet { get; } = new Dictionary<string, DSLFlow>();
        public ILogger logger { get; set; } = null;
        public string applicationid { get; set; }
        public string applicationname { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Static, so one setting picks the format in Deserialize for every load in the process.
        /// </summary>
        public static bool IsBson { get; set; }
        public bool IsDebug { get; set; } = false;

        private void Parse()
        {
        }
        object IDSLBinContainer.GetValue(string variable)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown name instead of
            // returning null.
            return Environment[variable];
        }
        DSLBaseActivity IDSLBinContainer.GetFlowByID(string id)
        {
            return FlowSet[id];
        }

        #region Deserialize

        public static BinContainer DeserializeAsJson(string path)
        {
            // TypeNameHandling.Auto lets "$type" entries in the file choose concrete types where a
            // member's declared type is a base class or interface.
            var settings = new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.Auto
            };
            return JsonConvert.DeserializeObject<BinContainer>(File.ReadAllText(path), settings);
        }

        public static BinContainer DeserializeAsBson(string path)
        {
            var data = File.ReadAllText(path);
            // The file holds Base64 text of the BSON document, not raw bytes, so it is read as
            // text and decoded first.
            var buffer = Convert.FromBase64String(data);

            BinContainer result;
            using (var ms = new MemoryStream(buffer))
            {
                using (var reader = new BsonDataReader(ms))
                {
                    // ObjectCreationHandling.Auto lets the serializer fill the existing get-only
                    // Environment and FlowSet dictionaries rather than needing setters.
                    var serializer = new JsonSerializer
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        ObjectCreationHandling = ObjectCreationHandling.Auto
                    };
                    result = serializer.Deserialize<BinContainer>(reader);
                }
            }
            return result;
        }

        public static BinContainer Deserialize(string path)
        {
            if (BinContainer.IsBson)
                return DeserializeAsBson(path);
            else
                return DeserializeAsJson(path);
        }
        #endregion

        #region DSLFlowPool
        /// <summary>
        /// One stack of ready clones per flow key; stacks are made in InitPooling or lazily in Pop.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentStack<DSLFlow>> mnPooling = new ConcurrentDictionary<string, ConcurrentStack<DSLFlow>>();

        public void InitPooling()
        {
            foreach (var flowKey in FlowSet.Keys)
            {
                var stack = new ConcurrentStack<DSLFlow>();
                // Assigning rather than adding replaces any earlier stack, so calling InitPooling
                // again drops the clones pooled before.
                mnPooling[flowKey] = stack;
                // Twenty clones per flow; with three flows in FlowSet this makes sixty deep clones
                // up front.
                for (int i = 0; i < 20; i++)
                {
                    stack.Push(this.FlowSet[flowKey].GetDeepClone<DSLFlow>());
                }
            }
        }

        /// <summary>
        /// Вернуть в пулл поток
        /// </summary>
        /// <param name="flowKey"></param>
        /// <param name="flow"></param>
        public void Push(string flowKey, DSLBaseActivity flow)
        {
            // A key with no stack is dropped silently; the cast throws InvalidCastException if the
            // activity is not a DSLFlow.
            if (mnPooling.ContainsKey(flowKey))
            {
                mnPooling[flowKey].Push((DSLFlow)flow);
            }
        }

        /// <summary>
        /// Достать из пулла
        /// </summary>
        /// <param name="flowKey"></param>
        /// <returns></returns>
        public DSLBaseActivity Pop(string flowKey)
        {
            DSLFlow flow;
            /*Если сущесвует такой поток*/
            if (mnPooling.ContainsKey(flowKey))
            {
                // An empty stack does not block: the caller gets a fresh clone, and the stack only
                // grows again through Push.
                if (!mnPooling[flowKey].TryPop(out flow))
                {
                    flow = this.FlowSet[flowKey].GetDeepClone<DSLFlow>();
                }
            }
            else
            {
                // The empty stack is registered before the template lookup, so later Push calls
                // for this key are kept; an unknown key still throws from the FlowSet indexer.
                mnPooling[flowKey] = new ConcurrentStack<DSLFlow>();
                flow = this.FlowSet[flowKey].GetDeepClone<DSLFlow>();
            }
            return flow;
        }
        #endregion


        #region Ресурсы
        public object ResourcePop(string resourceid, string processid, ResourceCreate rescreate)
        {
            return resourcemanager.ResourcePop(resourceid, processid, rescreate);
        }
        public void ResourcePush(string processid)
        {
            resourcemanager.ResourcePush(processid);
        }
        public void InvalidateLocalRes(string resourceid, string processid, object resource)
        {
            // The helper takes processid before resourceid, so the arguments are passed in that
            // order.
            resourcemanager.InvalidateLocalRes(processid, resourceid, resource);
        }

        public Dictionary<string, int> GlobalResourceCount()
        {
            var r = resourcemanager.GlobalResourceCount();
            // Adds the number of flow keys with a stack, not the number of pooled clones.
            r.Add("mnpooling", mnPooling.Count);
            return r;
        }
        #endregion
        public void AppRefreshEnvironment()
        {
            if (System.IO.File.Exists("./zingysrv.config.json"))
            {
                try
                {
                    // Each top-level property names an environment entry; names that match no
                    // entry are skipped.
                    var r = JObject.Parse(System.IO.File.ReadAllText("./zingysrv.config.json"));
                    foreach (var item in r.Properties())
                    {
                        this.Environment.TryGetValue(item.Name, out var sEnv);
                        if (sEnv != null)
                        {
                            if (item.Value is JArray)
                            {
                                /*Переписать ConUrl*/
                                foreach (JObject jAr in item.Value)
                                {
                                    // For the array form, each element's first property is a row
                                    // name: an element {"Host":"x"} finds the table row whose name
                                    // is "Host" and sets its value to "x". Rows not found, or
                                    // values that are not JValue, are left alone.
                                    var val = sEnv.SelectToken("$.table[?(@.name=='" + jAr.Properties().First().Name + "')].value");
                                    if (val is JValue)
                                    {
                                        (val as JValue).Value = (jAr.Properties().First().Value as JValue).Value;
                                    }
                                }
                            }
                            else if (item.Value is JObject)
                            {
                                // For the object form, both tokens are copied; if one is missing
                                // from the file, the entry gets a null token for it.
                                sEnv["ConnectionString"] = item.Value["ConnectionString"];
                                sEnv["ProviderName"] = item.Value["ProviderName"];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Runs whether the overlay succeeded or threw, logging the entry names as
                    // indented JSON.
                    logger?.LogWarning(JsonConvert.SerializeObject(this.Environment.Keys, Formatting.Indented));
                }
            }
            // Connectors must run after the overlay so connections use the refreshed
            // ConnectionString, and before InitPooling, so the count logged below covers both
            // pools.
            Connectors();
            InitPooling();
            // Logs only the counts; the resource ids, which here are connection strings, are left
            // out.
            logger?.LogWarning(JsonConvert.SerializeObject(GlobalResourceCount().Values, Formatting.Indented));
        }
        public Dictionary<string, string> openApiJson { get; } = new Dictionary<string, string>();


        List<Type> FindDslConnectors()
        {
            List<Type> DSLConnectors = new List<Type>();
            // Only assemblies already loaded at call time are scanned. IsAssignableFrom also
            // matches DSLConnector itself and abstract subtypes.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                IEnumerable<Type> types =
                    assembly.GetTypes().Where(type => typeof(DSLConnector).IsAssignableFrom(type));
                if (types != null)
                {
                    DSLConnectors.AddRange(types.ToList());
                }
            }
            logger?.LogWarning($"count list objects {DSLConnectors.Count}");
            return DSLConnectors;
        }
        IEnumerable<Type> GetSubtypes(Assembly assembly, Type parent)
        {
            return assembly.GetTypes().Where(type => parent.IsAssignableFrom(type));
        }
        void Connectors()
        {
            var connectorTypes = FindDslConnectors();
            foreach (var item in this.Environment.Keys)
            {
                JObject sEnvBody = this.Environment[item];
                // Only entries marked "MQ" get pre-built connections; others are skipped.
                if (sEnvBody["ConnectionType"] != null && sEnvBody["ConnectionType"].ToString().Equals("MQ"))
                    if (!string.IsNullOrEmpty(sEnvBody["ProviderName"].ToString()))
                    {
                        var providerName = sEnvBody["ProviderName"].Value<string>();
                        var connectionString = sEnvBody["ConnectionString"].Value<string>();
                        // The provider is matched by the type's simple name, without namespace,
                        // and the first match wins.
                        var connectorType = connectorTypes.Find(e => e.Name.Equals(providerName));
                        if (connectorType != null)
                        {
                            // Expects a static parameterless Instance method; a null result skips
                            // this entry.
                            var connector = connectorType.GetMethod("Instance").Invoke(null, null);
                            if (connector == null)
                            {
                                continue;
                            }

                            try
                            {
                                // Ten connections are put in the global pool under the connection
                                // string as resource id, so ResourcePop with that string as
                                // resourceid receives them. If CreateConnection throws, the ones
                                // already pushed stay and the error is logged.
                                for (int i = 0; i < 10; i++)
                                {
                                    resourcemanager.InternalPush(connectionString, ((IDSLConnector)connector).CreateConnection(connectionString));
                                }
                            }
                            catch (Exception ex)
                            {
                                logger?.LogError(ex.GetAllMessages() + " " + ex.StackTrace);
                            }

                        }
                    }
            }
        }

    }

    /// <summary>
    /// Lends resources to processes: a process keeps the same object for a resource id until
    /// ResourcePush returns everything it holds to the global stacks.
    /// </summary>
    class ResourceManagerHelper
    {
        /// <summary>
        /// Process id to (resource id to loaned object).
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, object>> processPool = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
        /// <summary>
        /// Resource id to idle objects, last pushed handed out first.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentStack<object>> globalPool = new ConcurrentDictionary<string, ConcurrentStack<object>>();
        private readonly object _lock = new object();
        /// <summary>
        /// The lookup order is the process's own loan, then an idle object from the global stack,
        /// then the delegate. A second call with the same pair returns the same object. Creation
        /// runs outside the lock, and a null delegate records null, so later calls for that pair
        /// return null until released.
        /// </summary>
        public object ResourcePop(string resourceid, string processid, ResourceCreate rescreate)
        {
            object o = null;
            try
            {
                //Взять из пула процесса
                lock (_lock)
                {
                    if (processPool.ContainsKey(processid) && processPool[processid].TryGetValue(resourceid, out o))
                    {
                        return o;
                    }
                    /*Если нет процесса то посмотреть базовое хранилище*/
                    if (globalPool.ContainsKey(resourceid) && globalPool[resourceid].TryPop(out o))
                    {
                        // TryAdd keeps an existing map, so a process already holding other
                        // resources keeps them.
                        processPool.TryAdd(processid, new ConcurrentDictionary<string, object>());
                        if (processPool.ContainsKey(processid))
                        {
                            processPool[processid].TryAdd(resourceid, o);
                        }

                        return o;
                    }
                }
                /*если нет в пуле то созать*/
                if (o == null)
                {
                    /*создать из делегата ( ставим туда )*/
                    o = rescreate != null ? rescreate() : null;
                    processPool.TryAdd(processid, new ConcurrentDictionary<string, object>());
                    processPool[processid].TryAdd(resourceid, o);
                }
            }
            finally
            {
            }

            return o;
        }
        public void InternalPush(string resourceid, object o)
        {
            // The first push for an id creates its stack.
            if (globalPool.ContainsKey(resourceid))
            {
                globalPool[resourceid].Push(o);
            }
            else
            {
                var r = new ConcurrentStack<object>();
                globalPool[resourceid] = r;
                r.Push(o);
            }
        }
        /// <summary>
        /// Moves every resource the process holds back onto the global stack under its own id, then
        /// forgets the process; an unknown process id does nothing.
        /// </summary>
        public void ResourcePush(string processid)
        {

            lock (_lock)
            {
                if (processPool.ContainsKey(processid))
                {
                    var processResources = processPool[processid];
                    object res = null;
                    foreach (var key in processResources.Keys)
                    {
                        if (processResources.TryRemove(key, out res))
                        {
                            this.InternalPush(key, res);
                        }
                    }
                    processPool.TryRemove(processid, out var removed);
                }
            }

        }

        /// <summary>
        /// Swaps the object a process holds for the given one; the old object is dropped, not
        /// returned to the global pool. A process holding nothing is not added.
        /// </summary>
        public void InvalidateLocalRes(string processid, string resourceid, object resource)
        {
            object r = null;
            if (processPool.ContainsKey(processid))
            {
                if (processPool[processid].TryGetValue(resourceid, out r))
                {
                    processPool[processid].TryRemove(resourceid, out r);
                }
                processPool[processid].TryAdd(resourceid, resource);
            }
        }

        /// <summary>
        /// Gives idle counts per resource id, plus "processpool", the number of processes with
        /// loans.
        /// </summary>
        public Dictionary<string, int> GlobalResourceCount()
        {
            var r = new Dictionary<string, int>();
            foreach (var item in globalPool.Keys)
            {
                r.Add(item, globalPool[item].Count);
            }
            r.Add("processpool", processPool.Count);
            return r;
        }

    }
}
