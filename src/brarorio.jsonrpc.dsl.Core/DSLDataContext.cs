/*
 * Keeps a request's state in four JObject stores (local, environment, output, and a datagram built
 * from the HTTP request), exposed through dynamic properties. A host gets an instance from
 * GetInstance, sets the cancellation token and logger, then calls initDataGramm. That call reads
 * the body once and fills the datagram with body, headers, query, form and path, and parses JSON
 * bodies into JSON and rpcMethod. SetValue and GetValue walk dotted paths split by mnParser, and
 * writes create the objects they pass through. GetJList and GetJToken run JSON path queries
 * instead, picking the store from a keyword in the path. Clone deep-copies the stores but shares
 * the HTTP context and cache.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;

namespace brarorio.jsonrpc.dsl.Core
{
    /// <summary>
    /// The stores are typed dynamic so callers can write members such as DataGramm.Body directly;
    /// assigning a member on a dynamic JObject adds or replaces a property of that name.
    /// </summary>
    [Serializable]
    public class DSLDataContext : IDisposable
    {
        private ILogger logger;
        public HttpContext httpContext { get; set; }
        public string DataRequest { get; set; }

        public dynamic Local { get { return _local; } }
        public dynamic Output { get { return _output; } }
        public dynamic Environment { get { return _environment; } }
        public dynamic DataGramm { get { return _dataGramm; } }
        public bool IsCancel { get; set; } = false;
        public bool IsError { get; set; } = false;
        public string MessageError { get; set; } = String.Empty;
        public string MessageErrorShort { get; set; } = String.Empty;

        public string AppID { get; set; }
        public string FlowID { get; set; }
        public string ProcessID { get; set; }

        public CancellationToken cancelToken { get; set; }

        public typeOfContent typeParse { get; private set; }
        public string ActionName { get; private set; }
        public string CatchAll { get; private set; }
        public IMemoryCache Cache { get; set; }
        public Stack<object> TryCatch { get; set; } = new Stack<object>();
        
        bool _disposed = false;
        /// <summary>
        /// Every store starts as an empty object, so reads and writes work before initDataGramm
        /// runs; SetData later replaces these references with deep copies.
        /// </summary>
        private dynamic _local = new JObject();
        private dynamic _output = new JObject();
        private dynamic _environment = new JObject();
        private dynamic _dataGramm = new JObject();

        public DSLDataContext(){}

        public void SetLogger(ILogger _logger)
        {
            logger = _logger;
        }

        /// <summary>
        /// httpContext must be set first, as GetInstance does, because every step reads
        /// httpContext.Request. The body is read before anything else, so a cancelled token stops
        /// the call before the datagram is touched.
        /// </summary>
        public void initDataGramm(typeOfContent typeparse = typeOfContent.None, string actionName = "", string catchall = "")
        {
            typeParse = typeparse;
            ActionName = actionName;
            CatchAll = catchall;
            logger?.LogDebug(string.Format("Parse => {0}  ", typeParse));
            DataGramm.Body = readInputStream();

            //Временно передаю заголовки запроса как есть
            DataGramm.Headers = JToken.FromObject(httpContext.Request.Headers);

            DataGramm.Query = JToken.FromObject(httpContext.Request.Query);

            // Form is read only for form content types, because ASP.NET Core throws when
            // Request.Form is read for any other content type.
            if (httpContext.Request.HasFormContentType)
            {
                DataGramm.Form = JToken.FromObject(httpContext.Request.Form);
            }

            DataGramm.Path = JValue.CreateString(httpContext.Request.Path);

            //В случае Json запроса объект запишу в JSON коллекцию
            switch (typeParse)
            {
                // Only the two JSON types are parsed here; every other type keeps Body as the raw
                // string.
                case typeOfContent.JsonRPC:
                case typeOfContent.Json:
                    internalInitJson(typeparse, (string)DataGramm.Body);
                    break;
            }

            logger?.LogDebug(string.Format("Parse => {0}  ", (object)DataGramm.ToString()));
        }

        /// <summary>
        /// For JsonRPC an empty body throws, and a body that is not a JSON object makes
        /// JObject.Parse throw. JSON and rpcMethod come from two separate parses, so editing one
        /// never changes the other. For Json an empty body leaves JSON unset. The default branch
        /// only rewraps Body, and initDataGramm never reaches it.
        /// </summary>
        public void internalInitJson(typeOfContent typeparse, string body)
        {
            switch (typeparse)
            {
                case typeOfContent.JsonRPC:
                    if (String.IsNullOrEmpty(body))
                    {
                        throw new Exception("Тело JRPC запроса не может быть пустым!");
                    }
                    DataGramm.JSON = JObject.Parse(body);
                    DataGramm.rpcMethod = JObject.Parse(body);
                    break;
                case typeOfContent.Json:
                    if (!String.IsNullOrEmpty(body))
                    {
                        DataGramm.JSON = JObject.Parse(body);
                    }
                    break;
                default:
                    DataGramm.Body = new JValue(body);
                    break;
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when cancellation was already requested, before any
        /// bytes are read.
        /// </summary>
        string readInputStream()
        {
            string str = String.Empty;
            if (this.cancelToken != null)
            {
                CancellationToken token = this.cancelToken;
                if (token.IsCancellationRequested)
                {
                    { token.ThrowIfCancellationRequested(); }
                }
            }
            // Buffering makes the body seekable, so a body that earlier code read is read again
            // from the start.
            httpContext.Request.EnableBuffering();
            httpContext.Request.Body.Seek(0, SeekOrigin.Begin);
            // The body is buffered and left open, and rewound after reading, so that Request.Form
            // can read it again for form content types.
            using (StreamReader stream = new StreamReader(httpContext.Request.Body, leaveOpen: true))
            {
                str = stream.ReadToEndAsync().GetAwaiter().GetResult();
            }
            httpContext.Request.Body.Seek(0, SeekOrigin.Begin);
            return str;
        }

        /// <summary>
        /// Reads the given stream to its end and disposes it along with the reader.
        /// </summary>
        string internalReadInputStream(Stream stream)
        {
            string str = String.Empty;
            using (StreamReader trd = new StreamReader(stream))
            {
                str = trd.ReadToEnd();
            }
            return str;
        }

        /// <summary>
        /// Sets the response content type to application/json as a side effect, before any handler
        /// writes output.
        /// </summary>
        public static DSLDataContext GetInstance(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            return new DSLDataContext() { httpContext = context };
        }

        /// <summary>
        /// Only the four stores, the HTTP context and the cache carry over. The logger, IDs, flags,
        /// typeParse and ActionName keep their defaults, so GetJsonRpcMethodName on a clone returns
        /// ActionName, which is null.
        /// </summary>
        public DSLDataContext Clone()
        {
            DSLDataContext dc = new DSLDataContext{
                httpContext = this.httpContext,
                Cache = this.Cache
            };
            // SetData deep-copies each store, so later writes to the clone never reach this
            // instance.
            dc.SetData(this.Local, this.Environment, this.DataGramm, this.Output);
            return dc;
        }

        /// <summary>
        /// Копирование данных в текущий DataContext из вне
        /// </summary>
        /// <param name="Local"></param>
        /// <param name="Environment"></param>
        /// <param name="DataGramm"></param>
        /// <param name="Output"></param>
        public void SetData(JObject Local, JObject Environment, JObject DataGramm, JObject Output)
        {
            _local = Local.DeepClone();
            _environment = Environment.DeepClone();
            _dataGramm = DataGramm.DeepClone();
            _output = Output.DeepClone();
        }

        public string rpcID
        {
            get
            {
                // Yields an empty string when rpcMethod or its id is missing. For example,
                // {"id":7} gives "7".
                return string.Format(@"{0}", (object)DataGramm.rpcMethod?.id?.Value);
            }
        }

        public string GetJsonRpcMethodName()
        {
            switch (typeParse)
            {
                case typeOfContent.JsonRPC:
                    // For JSON-RPC the name is the method member of the parsed body; for every
                    // other type it is the action name given to initDataGramm.
                    return (string)DataGramm.rpcMethod?.method.Value;
                default:
                    return ActionName;
            }
        }

        /// <summary>
        /// Рекурсивно добавляет в JObject и его внутренние JObject параметры 
        /// до тех пор пока не дойдём до последнего значения и не установим его
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="path"></param>
        /// <param name="value"></param>
        void TrySetValue(dynamic dest, string path, object value, bool clear = false)
        {
            // mnParser splits the path into tokens, each carrying a name and an isList flag;
            // CurrentIndex equal to Count marks the final token. For example, "a.b" on an empty
            // store first creates {} under a, then descends into it and sets b, giving
            // {"a":{"b":value}}.
            mnParser mnPath = mnParser.Parse(path);
            var token = mnPath.GetToken();

            JObject jsonNode = (JObject)dest;

            while (token != null)
            {
                dynamic r = jsonNode[token.name];
                if (r == null)
                {
                    if (mnPath.CurrentIndex == mnPath.Count)
                    {
                        // A final list token on a missing property creates an array. A JArray
                        // value replaces that array outright, and any other value becomes its
                        // first element.
                        if (token.isList)
                        {
                            jsonNode[token.name] = new JArray();
                            if (value != null)
                            {
                                if (value is JArray)
                                {
                                    jsonNode[token.name] = (JArray)value;
                                }
                                else
                                {
                                    ((JArray)jsonNode[token.name]).Add((value is JToken) ? (JToken)value : new JValue(value));
                                }
                            }
                        }
                        else
                        {
                            // A JToken is stored as it is; any other value is wrapped in a JValue.
                            jsonNode[token.name] = (value is JToken) ? (JToken)value : new JValue(value);
                        }
                        return;
                    }
                    else
                    {
                        jsonNode[token.name] = new JObject();
                    }
                    r = jsonNode[token.name];
                }
                else
                {
                    if (mnPath.CurrentIndex == mnPath.Count)
                    {
                        // On an existing list property each write appends. A property that is not
                        // yet an array is first replaced by an empty one, so its old value is
                        // dropped.
                        if (token.isList)
                        {
                            if (!(jsonNode.Property(token.name).Value is JArray))
                            {
                                jsonNode.Property(token.name).Value = new JArray();
                            }
                            ((JArray)jsonNode.Property(token.name).Value).Add((value is JToken) ? (JToken)value : new JValue(value));
                        }
                        else
                        {
                            // A final non-list token overwrites whatever the property held before.
                            jsonNode.Property(token.name).Value = (value is JToken) ? (JToken)value : new JValue(value);
                        }
                        return;
                    }
                    else
                    {
                        // A value that is not an object is replaced by one only when clear is set;
                        // otherwise the rest of the path has nowhere to go.
                        if (!(r is JObject))
                        {
                            if (!clear)
                                throw new Exception(string.Format("{0} holds a value that is not an object", token.name));
                            jsonNode[token.name] = new JObject();
                            r = jsonNode[token.name];
                        }
                    }
                }

                // Only objects are descended into.
                if (r is JObject)
                {
                    jsonNode = (JObject)r;
                }

                token = mnPath.GetToken();
            }
        }

        /// <summary>
        /// Устанавливает свойство любого контекста в DataContext
        /// </summary>
        /// <param name="PropertyPath"></param>
        /// <param name="value"></param>
        /// <param name="TypeOfContext"></param>
        public void SetValue(string PropertyPath, object value, typeOfContext TypeOfContext = typeOfContext.Locals)
        {
            // Any failure is rethrown with the path, the value and the store type added to the
            // message. A context value outside the four cases writes nothing.
            try
            {
                switch (TypeOfContext)
                {
                    case typeOfContext.DataGram:
                        TrySetValue(_dataGramm, PropertyPath, value);
                        break;
                    case typeOfContext.Env:
                        TrySetValue(_environment, PropertyPath, value);
                        break;
                    case typeOfContext.Locals:
                        TrySetValue(_local, PropertyPath, value);
                        break;
                    case typeOfContext.Output:
                        TrySetValue(_output, PropertyPath, value);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Variable Name: {0} Value:{1} \n\r Тип контекста {2}  \n\r {3}"
                , PropertyPath, value?.ToString(), TypeOfContext, ex.Message));
            }

        }

        /// <summary>
        /// Рекурсивно получает до тех пор пока не найдёт последний
        /// параметр по заданному пути записанному ч/з точку
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        object TryGetValue(dynamic dest, string path)
        {
            // Returns the final token's JToken itself, or null when it is absent. Also returns
            // null when a token before the last is not an object; for example, "a.b" on {"a":5}
            // gives null.
            mnParser mnPath = mnParser.Parse(path);
            var token = mnPath.GetToken();

            JObject jsonNode = (JObject)dest;

            while (token != null)
            {
                var r = jsonNode[token.name];

                if (mnPath.CurrentIndex == mnPath.Count)
                {
                    return r;
                }

                if (r is JObject)
                {
                    jsonNode = (JObject)r;
                }
                else
                {
                    return null;
                }

                token = mnPath.GetToken();
            }
            return null;
        }

        /// <summary>
        /// Получает свойство любого контекста из DataContext
        /// </summary>
        /// <param name="PropertyPath"></param>
        /// <param name="TypeOfContext"></param>
        /// <returns></returns>
        public object GetValue(string PropertyPath, typeOfContext TypeOfContext = typeOfContext.Locals)
        {
            // A context value outside the four cases returns null.
            object value = null;
            switch (TypeOfContext)
            {
                case typeOfContext.DataGram:
                    value = TryGetValue(_dataGramm, PropertyPath);
                    break;
                case typeOfContext.Env:
                    value = TryGetValue(_environment, PropertyPath);
                    break;
                case typeOfContext.Locals:
                    value = TryGetValue(_local, PropertyPath);
                    break;
                case typeOfContext.Output:
                    value = TryGetValue(_output, PropertyPath);
                    break;
            }
            return value;
        }

        /// <summary>
        /// Always returns a string: empty when nothing matches. A string token gives its text
        /// without quotes, and an object or array gives its JSON text.
        /// </summary>
        public object GetJValue(string PropertyPath)
        {
            string res = String.Empty;
            var result = GetJToken(PropertyPath);
            res = result != null ? result.ToString() : res;
            return res;
        }

        public JToken GetJToken(string PropertyPath)
        {
            // mnFunction built from the path supplies the JSON path to query (jpath), and its
            // Invoke receives the matches; whatever Invoke returns is passed back.
            var function = new mnFunction(PropertyPath);
            return function.Invoke(GetJList(function.jpath));
        }

        public IEnumerable<JToken> GetJList(string PropertyPath)
        {
            string result = PropertyPath;
            IEnumerable<JToken> tokens = null;

            // The store keyword must be the second segment and the path needs at least three
            // segments. For example, "$.Env.a" splits to ["$","Env","a"]; ENV matches, and
            // removing "Env." leaves "$.a" to query against Environment.
            string[] segments = PropertyPath.Split('.');
            if (segments.Length > 2)
            {
                //Если присутствует два и более ключевое слово контекста
                switch (segments[1].ToUpper())
                {
                    case "ENV":
                    case "ENVIRONMENT":
                        result = PropertyPath.Replace($"{segments[1]}.","");
                        tokens = ((JObject)Environment).SelectTokens(result);
                        break;
                    case "DATAGRAM":
                    case "DATAGRAMM":
                        result = PropertyPath.Replace($"{segments[1]}.", "");
                        tokens = ((JObject)DataGramm).SelectTokens(result);
                        break;
                    case "OUTPUT":
                        result = PropertyPath.Replace($"{segments[1]}.", "");
                        tokens = ((JObject)Output).SelectTokens(result);
                        break;
                    case "LOCALENVIRONMENT":
                    case "LOCAL":
                        result = PropertyPath.Replace($"{segments[1]}.", "");
                        tokens = ((JObject)Local).SelectTokens(result);
                        break;
                     // An unrecognised second segment queries Local with the whole path unchanged.
                     default:
                        tokens = ((JObject)Local).SelectTokens(result);
                        break;
                }
            }
            else
            {
                // Paths with fewer than three segments, such as "$.a", always query Local.
                tokens = ((JObject)Local).SelectTokens(result);
            }
            return tokens;
        }

        /// <summary>
        /// Empties all four stores and drops the HTTP context reference. Clones keep their own data
        /// because their stores were deep-copied.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    Local.RemoveAll();
                    Output.RemoveAll();
                    DataGramm.RemoveAll();
                    Environment.RemoveAll();
                    httpContext = null;
                }
            }
            _disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
