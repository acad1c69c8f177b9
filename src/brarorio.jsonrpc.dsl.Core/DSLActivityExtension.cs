using Newtonsoft.Json;

namespace brarorio.jsonrpc.dsl.Core
{
    public static class DSLActivityExtension
    {
        private static readonly JsonSerializerSettings cloneSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto
        };

        /// <summary>
        /// A deep copy through a Json.NET round trip; type names keep the item types.
        /// </summary>
        public static T GetDeepClone<T>(this T source)
        {
            var json = JsonConvert.SerializeObject(source, typeof(T), cloneSettings);
            return JsonConvert.DeserializeObject<T>(json, cloneSettings);
        }
    }
}
