/*
 * Sends an HTTP request whose verb, URL, authorization and JSON body come from activity
 * properties, then stores the reply in the local data context. InternalExecute blocks on
 * InternalExecuteAsync, which gets its request from RestMake. RestMake calls AuthHeader and
 * serializes MakeParams into the body. The reply's status code, headers and body are gathered into
 * one JObject. Accepted codes store it under the Output path, and any other status raises an
 * ApiException that carries the raw body and headers.
 */
using System;
using System.Collections.Generic;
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
    public class DSLREST : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context) 
        {
            AsyncHelper.RunSync(() => InternalExecuteAsync(context));
        }
        
        private async Task InternalExecuteAsync(DSLDataContext context) 
        {
            dynamic res = new JObject();
            string sPath = Properties["Output"].Value;
            var handler = new HttpClientHandler();
            try
            {                                
                using (var client = new HttpClient(handler))
                {
                    // Starts at 0 and is set once the response has arrived.
                    int status_ = 0;
                    var message = RestMake();
                    var result = await client.SendAsync(message);
                    // disposeResponse_ is never changed, so the finally block disposes the
                    // response whether the status check passes or throws.
                    bool disposeResponse_ = true;
                    try
                    {
                        var msg = await result.Content.ReadAsStringAsync();
                        JObject response = new JObject();
                        status_ = (int)result.StatusCode;
                        response["StatusCode"] = status_;
                                                                
                        response["Headers"] = new JArray();
                        // headers_ merges the response headers with the content headers such as
                        // Content-Type, and a content header replaces a response header of the
                        // same name; it is passed to ApiException. The JSON Headers list below is
                        // built from result.Headers alone, so content headers appear in headers_
                        // but not in the stored result.
                        Dictionary<string, IEnumerable<string>> headers_ = result.Headers.ToDictionary(h_ => h_.Key, h_ => h_.Value);
                        if (result.Content != null && result.Content.Headers != null)
                        {
                            foreach (var item_ in result.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                            
                            foreach(var header in result.Headers){

                                JObject o = new JObject();
                                
                                o["Key"] = header.Key;
                                o["Value"] = new JArray(header.Value.ToArray());
                                ((JArray)response["Headers"]).Add(o);
                            }
                        }                            
                        // res and response are the same object, so the Body added after the switch
                        // still reaches the stored result.
                        res = response;
                        // Codes 400, 404 and 405 throw with fixed messages, and 200, 201, 202 and
                        // 204 pass. Any other code, such as 500 or 203, throws with the code in
                        // the message, for example "(500)".
                        switch (status_) {
                            case 400:
                            {
                                throw new ApiException("Invalid ID supplied", status_, msg, headers_, null);
                            }
                            case 404:
                            {
                                throw new ApiException("Object not found", status_, msg, headers_, null);
                            }
                            case 405:
                            {
                                throw new ApiException("Validation exception", status_, msg, headers_, null);
                            }
                            case 200:
                            case 201:
                            case 202:
                            case 204:
                                break;
                            default:
                                throw new ApiException(
                                    "The HTTP status code of the response was not expected (" + status_ + ").",
                                    status_, msg, headers_, null);
                        }
                        // The body is parsed once the status is known to be a success; it may be
                        // empty, an object or an array.
                        response["Body"] = string.IsNullOrEmpty(msg) ? new JValue(msg) : JToken.Parse(msg);
                    }
                    finally
                    {
                        if (disposeResponse_)
                            result.Dispose();
                    }                            
                }

                // Reached once the status has been accepted and the body parsed.
                context.SetValue(sPath, res, typeOfContext.Local);
            }
            catch (Exception ex)
            {                    
                // The stack trace is logged at debug level before the exception is rethrown.
                logger?.LogDebug($"{DisplayName} {ex.StackTrace} ");
                throw ex;
            }
        }

        /// <summary>
        /// Builds the body object from the Params list. Values containing $. are resolved as JSON
        /// paths in DataContext.Local, which must be a JObject, and the rest are passed as strings;
        /// with no params the result is {}.
        /// </summary>
        private JObject MakeParams()
        {
            JObject jo = new JObject();
            if (Properties["Params"] != null)
            {
                if (Properties["Params"].Values.Count() > 0)
                {
                    foreach (var prop in Properties["Params"].Values.Values)
                    {
                        var key = prop.Values["Key"].Value;
                        var val = prop.Values["Value"].Value;
                        if (val.Contains("$.")) // наше выражение
                        {
                            mnAssignValue.TrySetValue(jo, key, ((JObject) DataContext.Local).SelectToken(val));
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

        private HttpRequestMessage RestMake(){
            // The Url property goes through GetValue before parsing, and new Uri requires the
            // result to be an absolute URI.
            var uri = GetValue(Properties["Url"].Value);
            var method = Properties["Method"].Value;            
            // Any verb string is accepted, for example PUT or PATCH, and new HttpMethod throws on
            // a null or empty value.
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), new Uri(uri));
            AuthHeader(message);
            // A JSON body is attached for every verb, GET included, and an empty parameter set
            // serializes to {}.
            message.Content = new StringContent(JsonConvert.SerializeObject(MakeParams()), Encoding.UTF8, "application/json");
            return message;
        }

        /// <summary>
        /// Uses the same scheme as DSLJRPC.AuthHeader. BASIC sends Base64 of login:password, JWT
        /// sends a Bearer token that is empty when the token is null, and any other value sends no
        /// Authorization header.
        /// </summary>
        private void AuthHeader(HttpRequestMessage message)
        {
            string login = Properties["Login"].Value;
            string pass = Properties["Password"].Value;
            string token = Properties["Token"].Value;
            var sType = Properties["AuthType"].Value;
            switch (sType)
            {
                case "BASIC":
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{login}:{pass}")));
                    break;
                case "JWT":
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token??"");
                    break;
            }
        }
    }

}
