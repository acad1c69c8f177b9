/*
 * Sends one HTTP request described by the activity's Properties and stores a JSON summary of the
 * reply in the environment context. InternalExecute blocks on InternalExecuteAsync. That method
 * creates the HttpClient on first use, builds the request through RequestMake, sends it, and
 * writes the status code, response headers and body to the "Output" path. RequestMake relies on
 * GetContentType and CreateHeaders, which both read the same "Headers" entries. "ResponseParse"
 * decides how the body is kept.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
  [Serializable]
  public class DSLHTTP : DSLBaseActivity
  {
    /// <summary>
    /// Created on the first execution and reused by later executions of this instance. Because it
    /// is NonSerialized, it comes back null after deserialization and is simply created again.
    /// </summary>
    [NonSerialized] private HttpClient client = null;

    protected override void InternalExecute(DSLDataContext context)
    {
      // InternalExecute is synchronous, so the calling thread waits here until the request and the
      // context write have finished.
      AsyncHelper.RunSync(async () => await InternalExecuteAsync(context).ConfigureAwait(false));
    }

    private async Task InternalExecuteAsync(DSLDataContext context)
    {
      string sPath = Properties["Output"].Value;
      var sw = new Stopwatch();

      if (client == null)
      {
        var handler = new HttpClientHandler
        {
          MaxConnectionsPerServer = 20
        };

        // Passing false means disposing the client does not dispose the handler, which allows at
        // most 20 connections per server.
        client = new HttpClient(handler, false);
        client.DefaultRequestHeaders.Connection.Add("Keep-Alive");
      }

      sw.Start();
      HttpRequestMessage requestMessage = RequestMake();
      sw.Stop();
      logger?.LogDebug($"{DisplayName} => RequestMake Elapsed time: {sw.ElapsedMilliseconds}");
      sw.Restart();
      // A non-success status does not throw here; it ends up in the StatusCode field below.
      HttpResponseMessage response = await client.SendAsync(requestMessage);
      sw.Stop();
      logger?.LogDebug($"{DisplayName} => SendAsync Elapsed time: {sw.ElapsedMilliseconds}");
      string msg = await response.Content.ReadAsStringAsync();
      string parseMethod = Properties["ResponseParse"].Value;

      // The result looks like {"Body": ..., "StatusCode": 404, "Headers": [{"Key": "Server",
      // "Value": ["..."]}]}. Only response.Headers is copied, so content headers such as
      // Content-Type are not included.
      var resResponse = new JObject();
      resResponse["Body"] = "";
      resResponse["StatusCode"] = (int) response.StatusCode;
      resResponse["Headers"] = new JArray();

      foreach (var header in response.Headers)
      {
        var headerItem = new JObject();
        headerItem["Key"] = header.Key;
        headerItem["Value"] = new JArray(header.Value.ToArray());
        ((JArray) resResponse["Headers"]).Add(headerItem);
      }

      // "NONE" keeps the raw text. "JSON" parses it and throws on text that is not valid JSON.
      // "XML" wraps the unparsed text as {"bodytype": "xml", "body": ...}. Any other value leaves
      // an empty string body.
      switch (parseMethod)
      {
        case "NONE":
          resResponse["Body"] = new JValue(msg);
          break;
        case "JSON":
          resResponse["Body"] = JToken.Parse(msg);
          break;
        case "XML":
          dynamic jXml = new JObject();
          jXml.bodytype = "xml";
          jXml.body = msg;
          resResponse["Body"] = jXml;
          break;
        default:
          resResponse["Body"] = new JValue("");
          break;
      }

      logger?.LogDebug($"{DisplayName} => {sPath} value: {resResponse}");
      context.SetValue(sPath, resResponse, typeOfContext.EnvContext);
    }

    private HttpRequestMessage RequestMake()
    {
      string url = GetValue(Properties["Url"].Value);
      string method = Properties["Method"].Value;
      string body = GetValue(Properties["Body"].Value);

      // Url and Body are resolved through GetValue, but Method is used as written. new Uri throws
      // if the resolved URL is relative or malformed.
      var request = new HttpRequestMessage(new HttpMethod(method), new Uri(url));
      // Content is attached only when there is a body, so an empty body sends no content and no
      // content type.
      if (!string.IsNullOrEmpty(body))
        request.Content = new StringContent(body, Encoding.UTF8, GetContentType());

      CreateHeaders(request.Headers);

      return request;
    }

    /// <summary>
    /// The first header whose key contains "content-type", compared case-insensitively, wins; with
    /// none, the type is "text/html". For example, [Accept: x, Content-Type: application/json]
    /// gives "application/json".
    /// </summary>
    private string GetContentType()
    {
      string contType = "text/html";
      var headersField = Properties["Headers"];

      if (Properties["Headers"].Values.Count > 0)
      {
        foreach (var header in headersField.Values.Values)
        {
          string key = header.Values["Key"].Value;
          string val = GetValue(header.Values["Value"].Value);

          if (key.ToLower().Contains("content-type"))
          {
            contType = val;
            break;
          }
        }
      }

      return contType;
    }

    private void CreateHeaders(HttpRequestHeaders headers)
    {
      var headersField = Properties["Headers"];

      if (!(Properties["Headers"].Values.Count > 0))
        return;

      foreach (var header in headersField.Values.Values)
      {
        string key = header.Values["Key"].Value;
        string val = GetValue(header.Values["Value"].Value);
        // TryAddWithoutValidation on request headers refuses content headers such as Content-Type
        // and returns false, so that entry only takes effect through GetContentType.
        headers.TryAddWithoutValidation(key, val);
      }
    }
  }
}
