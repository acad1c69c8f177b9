/*
 * Performs a JSON-RPC 2.0 call over HTTP POST as a DSL activity and stores the reply in the local
 * data context. InternalExecute blocks on InternalExecuteAsync, which gets its request from
 * JRpcMake. JRpcMake adds authorization through AuthHeader and builds the body with MakeRequest,
 * whose params come from MakeParams. The reply's body, status code and headers are packed into one
 * JObject and written under the path named by the Output property.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLJRPC : DSLBaseActivity
    {
        /// <summary>
        /// Blocks the calling thread until the asynchronous call finishes, so the activity ends
        /// after the result has been stored.
        /// </summary>
        protected override void InternalExecute(DSLDataContext context)
            =>  AsyncHelper.RunSync(() => InternalExecuteAsync(context));

        private void InternalExecuteSync(DSLDataContext context)
        {
            string sPath = Properties["Output"].Value;
            var handler = new HttpClientHandler();
            try
            {                                
                using (var client = new HttpClient(handler))
                {
                    var message = JRpcMake();
                }                                            
            }
            catch (Exception ex)
            {                
                throw ex;
            }    
        }

        private async Task InternalExecuteAsync(DSLDataContext context) 
        {
            // Output names where the result lands in the local context, and it is read before any
            // request is sent.
            string sPath = Properties["Output"].Value;
            var handler = new HttpClientHandler();
            dynamic res;
            try
            {                                
                using (var client = new HttpClient(handler))
                {
                    var message = JRpcMake();
                    var result = await client.SendAsync(message);
                    var msg = await result.Content.ReadAsStringAsync();
                    JObject response = new JObject();
                    // JObject.Parse requires the reply to be a JSON object; an empty body, an
                    // array or non-JSON text throws, and no result is stored.
                    response["Body"] =  JObject.Parse(msg);
                    // The status is stored as a number, for example 200, and no status check is
                    // made, so error replies are stored the same way as successes.
                    response["StatusCode"] = (int) result.StatusCode;
                                            
                    response["Headers"] = new JArray();
                    // Each response header becomes an object of the form {Key, Value:[...]} that
                    // keeps all of its values, so a header sent twice gives one entry holding two
                    // strings.
                    foreach(var header in result.Headers){
                        JObject o = new JObject();
                        
                        o["Key"] = header.Key;
                        o["Value"] = new JArray(header.Value.ToArray());
                        ((JArray)response["Headers"]).Add(o);
                    }

                    res = response;
                }                            

                // Reached after a successful parse; the stored object has Body, StatusCode and
                // Headers.
                context.SetValue(sPath, res, typeOfContext.Local);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private HttpRequestMessage JRpcMake(){

            var uri = Properties["Url"].Value;
            // Every call is a POST to the Url property, and new Uri throws if the value is not an
            // absolute URI.
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, new Uri(uri));
            AuthHeader(message);
            var json_request = MakeRequest();
            logger?.LogDebug($"{DisplayName} {JsonConvert.SerializeObject(json_request)} ");
            message.Content = new StringContent(JsonConvert.SerializeObject(json_request), Encoding.UTF8, "application/json");
            return message;
        }

        private void AuthHeader(HttpRequestMessage message)
        {
            string login = Properties["Login"].Value;
            string pass = Properties["Password"].Value;
            string token = Properties["Token"].Value;
            var sType = Properties["AuthType"].Value;
            // Any AuthType other than BASIC or JWT, including null, leaves the request without an
            // Authorization header.
            switch (sType)
            {
                case "BASIC":
                    // Login and password are joined with a colon and Base64-encoded from ASCII
                    // bytes, so login a and password b give "a:b" and the header "Basic YTpi";
                    // non-ASCII characters become '?'.
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{login}:{pass}")));
                    break;
                case "JWT":
                    // A null token is sent as an empty Bearer parameter.
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token??"");
                    break;
            }
        }

        private JObject MakeRequest(){
         
            dynamic json = new JObject();
            json.jsonrpc = "2.0";                
            json.method = Properties["RpcMethod"].Value;
            // The @ escapes the C# keyword, so the JSON member is named params.
            json.@params = MakeParams();
            // Each call gets a fresh id in the hyphenated 36-character GUID form.
            json.id = Guid.NewGuid().ToString("D");
            return json;
        }

        private JObject MakeParams()
        {
            JObject jo = new JObject();
            // A missing or empty Params list yields an empty object, which serializes as {}.
            if (Properties["Params"] != null)
            {
                if (Properties["Params"].Values.Count() > 0)
                {
                    foreach (var prop in Properties["Params"].Values.Values)
                    {
                        var key = prop.Values["Key"].Value;
                        var val = prop.Values["Value"].Value;
                        // A value such as $.order.id is looked up as a JSON path in the local
                        // context and the matched token is passed on; any other value is passed as
                        // a plain string.
                        if (val.Contains("$.")) // наше выражение
                        {
                            // The cast requires DataContext.Local to be a JObject; SelectToken
                            // gives null when the path matches nothing.
                            mnAssignValue.TrySetValue(jo, key, ((JObject)DataContext.Local).SelectToken(val));
                        }
                        else
                        {
                            mnAssignValue.TrySetValue(jo, key, val);
                        }
                    }
                }
            }
            return jo;
        }
    }
}
