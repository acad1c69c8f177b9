/*
 * Provides the base class for activities in a flow, along with small helpers for JSON paths and
 * timing. An activity holds a data context, a logger, child activities keyed by id, and routing
 * ids that `GetNextActivity` uses to find what runs next. `Execute` stores the context, checks for
 * cancellation and runs the overridable `InternalExecute`. Any exception is recorded in the
 * context's error fields instead of propagating, and the elapsed time is logged. `GetValue` and
 * `GetValueJToken` resolve parameter strings against the bin container or the data context.
 * `mnAssignValue` uses `mnParser` to split a dotted path and write a value into nested `JObject`s,
 * creating levels as it goes.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.Core
{
    #region helpers
    public class mnFunction
    {
        private string[] _mnfunction = new string[] { "length" };
        private string _OrigJpath = string.Empty;
        private string _RealJPath = string.Empty;
        private string _sMethod = string.Empty;
        /// <summary>
        /// Derives the method name and the stripped path immediately, so `jpath` and `Invoke` are
        /// ready once construction finishes.
        /// </summary>
        public mnFunction(string parser)
        {
            _OrigJpath = parser;
            RealJPath();
        }

        public string jpath
        {
            get
            {
                return _RealJPath;
            }
        }
        /// <summary>
        /// Collapses the tokens matched for `jpath` into one result. With the `length` method it
        /// returns the count. Otherwise it returns a single token as-is, wraps several tokens in a
        /// `JArray`, and returns null when nothing matched.
        /// </summary>
        public JToken Invoke(IEnumerable<JToken> values)
        {
            JToken result = null;
            var valuesToken = new List<JToken>(values);

            if (!string.IsNullOrEmpty(_sMethod))
            {
                switch (_sMethod.ToLower())
                {
                    case "length":
                        // The count is produced even when it is zero, so `length` never yields
                        // null: three matched tokens give a `JValue` of 3, and none gives 0.
                        result = new JValue((long)valuesToken.Count());
                        break;
                    default:
                        if (valuesToken.Count > 0)
                        {
                            result = (valuesToken.Count == 1) ? valuesToken[0] : new JArray { values.ToArray() };
                        }
                        break;
                }
            }
            else
            {
                if (valuesToken.Count > 0)
                {
                    result = (valuesToken.Count == 1) ? valuesToken[0] : new JArray { values.ToArray() };
                }
            }

            return result;
        }

        /// <summary>
        /// Only a path that starts with `length(` is treated as a function. The seven-character
        /// prefix and the final character are removed, so `length($.items[*])` becomes
        /// `$.items[*]`. Any other path is used unchanged and leaves the method empty.
        /// </summary>
        private void RealJPath()
        {
            if (_OrigJpath.IndexOf("length(") == 0)
            {
                _sMethod = "length";
                _RealJPath = _OrigJpath.Substring(7, _OrigJpath.Length - 8);
            }
            else
                _RealJPath = _OrigJpath;
        }
    }

    /// <summary>
    /// One segment of a dotted path. The parser sets `isList` and `index` only for segments that
    /// contain brackets, and it never sets the other flags.
    /// </summary>
    internal class mnToken
    {
        public bool isList = false;
        public bool isTable = false;
        public bool isDataSet = false;
        public bool isBlob = false;
        public string name = string.Empty;
        public string index = string.Empty;
    }
    /// <summary>
    /// A forward-only cursor over path tokens. After each `GetToken`, `CurrentIndex` equals the
    /// number of tokens taken, so it equals `Count` right after the last token is returned.
    /// </summary>
    internal class mnParser
    {
        private List<mnToken> tokens = new List<mnToken>();
        private int index = 0;
        /// <summary>
        /// Returns the next token and advances the cursor. Once every token has been returned it
        /// yields null, which ends the caller's loop.
        /// </summary>
        public mnToken GetToken()
        {

            if (tokens.Count() > 0 && index < tokens.Count())
            {

                mnToken tok = tokens[index];
                index++;
                return tok;
            }
            else
                return null;
        }
        /// <summary>
        /// Rewinds the cursor so the same token list can be walked again from the first segment.
        /// </summary>
        public void Reset()
        {
            index = 0;
        }
        public int Count
        {
            get
            {
                return tokens.Count;
            }
        }

        public int CurrentIndex
        {
            get
            {
                return index;
            }
        }
        /// <summary>
        /// Splits on every dot and turns each segment into a token. For example, `a.b[2].c` yields
        /// the names `a`, `b` and `c`, with `b` marked as a list with index "2". An empty path
        /// yields one token with an empty name.
        /// </summary>
        public static mnParser Parse(string path)
        {
            mnParser tkns = new mnParser();
            var paths = path.Split('.');
            foreach (var element in paths)
            {
                mnToken tok = new mnToken();
                if (element.Contains("["))
                {
                    // `b[2]` splits into `b` and `2]`. Removing the closing bracket leaves the
                    // index text "2".
                    var pathl = element.Split('[');
                    tok.isList = true;
                    tok.name = pathl[0];
                    tok.index = pathl[1].Replace("]", "");
                }
                else
                    tok.name = element;

                tkns.tokens.Add(tok);
            }
            return tkns;
        }

    }
    public class mnAssignValue
    {
        /// <summary>
        /// Walks `dest` along the path's token names and writes `value` at the last segment,
        /// wrapping non-`JToken` values in a `JValue`. Missing levels are created and non-object
        /// levels are replaced by empty objects. For example, path `a.b` on `{}` gives
        /// `{"a":{"b":value}}`, and on `{"a":5}` the 5 is replaced by `{"b":value}`.
        /// </summary>
        public static void TrySetValue(JObject dest, string path, object value)
        {
            var parse = mnParser.Parse(path);
            mnToken tok = parse.GetToken();
            JObject currentDest = dest;

            while (tok != null)
            {
                // This is `dynamic` so that it can be assigned to `currentDest` directly once it
                // is known to be a `JObject`.
                dynamic val = currentDest[tok.name];

                if (val == null)
                {

                    // The cursor has already passed this token, so equality with `Count` means
                    // this is the final segment and the value belongs here.
                    if (parse.CurrentIndex == parse.Count)
                    {
                        currentDest[tok.name] = (value is JToken)
                                                    ? (JToken)value
                                                    : new JValue(value);
                        return;
                    }
                    else
                    {
                        // An intermediate level is missing, so an empty object is created to hold
                        // the rest of the path.
                        currentDest[tok.name] = new JObject();
                        val = currentDest[tok.name];
                    }
                }
                else
                {

                    // overwrite the value if it is not a JObject
                    // so we can continue downwards
                    if (parse.CurrentIndex == parse.Count)
                    {
                        // Replaces the existing property's value whatever its type, including an
                        // object or an array.
                        currentDest.Property(tok.name).Value = (value is JToken)
                                                    ? (JToken)value
                                                    : new JValue(value);
                        return;
                    }
                    else
                    {
                        if (!(val is JObject))
                        {
                            // An intermediate that is a scalar or an array is discarded, so the
                            // walk can continue downward into a fresh object.
                            currentDest[tok.name] = new JObject();
                            val = currentDest[tok.name];
                        }
                    }
                }

                if (val is JObject)
                {
                    currentDest = val;
                }

                tok = parse.GetToken();
            }
        }
    }
    #endregion

    /// <summary>
    /// Measures a block of work. It takes the start time on construction, and `Dispose` logs the
    /// elapsed milliseconds at debug level with the description. Use it in a `using` block; nothing
    /// is logged when the logger is null.
    /// </summary>
    public class DSLTimerContext : IDisposable
    {
        private Microsoft.Extensions.Logging.ILogger logger;
        private DateTime start;
        string desc = "";
        public DSLTimerContext(string desc, Microsoft.Extensions.Logging.ILogger logger)
        {
            this.logger = logger;
            this.desc = desc;
            start = DateTime.Now;
        }
        public void Dispose()
        {
            var end = DateTime.Now;
            if (logger != null)
            {
                var timespan = end - start;
                // The cast drops the fractional part, so 12.9 ms is reported as 12.
                logger.LogDebug($"{desc}, total time execute {(int)timespan.TotalMilliseconds}");
            }
        }
    }


    /// <summary>
    /// Base class for flow activities. Subclasses override `InternalExecute` to do their work, and
    /// routing between siblings goes through the parent's child dictionary.
    /// </summary>
    [Serializable]
    public abstract class DSLBaseActivity : IDSLActivity
    {
        /// <summary>
        /// Set by `SetInArguments`, `SetOutput` and `Execute`. It is marked `NonSerialized`, so
        /// binary serialization leaves it out.
        /// </summary>
        [System.NonSerialized]
        private DSLDataContext _dataContext = null;
        private string _customproperties = string.Empty;
        [NonSerialized]
        private App.Metrics.IMeasureMetrics _measure;
        /// <summary>
        /// Child activities keyed by their id. The `items` setter fills this dictionary and sets
        /// each child's parent.
        /// </summary>
        private Dictionary<string, object> _items = new Dictionary<string, object>();
        [NonSerialized] protected Microsoft.Extensions.Logging.ILogger logger;
        /// <summary>
        /// Needed by `GetNextActivity`, which resolves `nextId` entries among the parent's
        /// children.
        /// </summary>
        private DSLBaseActivity _parent;

        [XmlIgnore]
        [JsonIgnore]
        public string Error;
        [XmlIgnore]
        [JsonIgnore]
        public ExecuteByEvent OnExecuteByEvent;
        [NonSerialized]
        public IDSLBinContainer binContainer;

        #region Properties

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public DSLDataContext DataContext
        {
            get { return _dataContext; }
        }

        [XmlIgnore]
        [JsonIgnore]
        [System.ComponentModel.DefaultValue(false)]
        public bool MetricActive { get; set; } = false;

        /// <summary>
        /// Recomputed through `GetNextActivity` on every read, and ignored by the XML and JSON
        /// serializers.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public DSLBaseActivity[] Next
        {
            get { return GetNextActivity(); }
        }


        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Microsoft.Extensions.Caching.Memory.IMemoryCache Cache { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public App.Metrics.IMeasureMetrics Measure
        {
            get
            {
                return _measure;
            }
            set
            {
                _measure = value;
            }
        }




        [System.ComponentModel.DefaultValue(false)]
        public bool IsFlowEvent { get; set; } = false;

        [System.Xml.Serialization.XmlAttribute(AttributeName = "id")]
        public string id { get; set; }

        public string ProcessId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "DisplayName")]
        public string DisplayName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "Description")]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "DataSource")]
        public string DataSource { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public DSLForEachEnum ForEach { get; set; }
        [System.Xml.Serialization.XmlAttribute]
        public string ForEachSelect { get; set; }


        [System.Xml.Serialization.XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsFinish { get; set; }

        [System.ComponentModel.DefaultValue(false)]
        public bool IsError { get; set; }
        [System.ComponentModel.DefaultValue(false)]
        public bool IsAsync { get; set; }
        [System.Xml.Serialization.XmlElement]
        public Dictionary<string, Zingy.helpers.mnField> Properties { get; } = new Dictionary<string, Zingy.helpers.mnField>();
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        #region routing

        [System.Xml.Serialization.XmlAttribute(AttributeName = "startID")]
        public string startID { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "nextID")]
        public string nextID { get; set; }

        /// <summary>
        /// Routing between siblings reads this list. The single `nextID` string is not consulted by
        /// `GetNextActivity`.
        /// </summary>
        public List<string> nextId { get; set; } = new List<string>();

        [System.Xml.Serialization.XmlAttribute(AttributeName = "prevID")]
        public string prevID { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "parentID")]
        public string parentID { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "syncID")]
        public string syncID { get; set; }

        #endregion


        #endregion

        public DSLBaseActivity()
        {

        }

        /// <summary>
        /// Requires a non-null parent, because its id is copied into `parentID` right away.
        /// </summary>
        public DSLBaseActivity(DSLBaseActivity parent)
        {
            _parent = parent;
            parentID = parent.id;
        }
        /// <summary>
        /// Set output parameters
        /// </summary>
        /// <param name="context"></param>
        public virtual void SetInArguments(DSLDataContext context)
        {
            _dataContext = context;
        }
        /// <summary>
        /// Performs the same assignment as the base `SetInArguments`. Unlike that method, it is not
        /// virtual.
        /// </summary>
        public void SetOutput(DSLDataContext context)
        {
            _dataContext = context;
        }

        public virtual void SetCustomProperties(string value)
        {
        }

        #region items

        /// <summary>
        /// The getter returns a snapshot array of the children. The setter adds each element under
        /// its `id` without clearing existing entries, so a repeated id overwrites the earlier
        /// child. Because the elements are accessed dynamically, each one must expose `id` and
        /// `SetParent` at runtime.
        /// </summary>
        [System.Xml.Serialization.XmlArray]
        public object[] items
        {
            get
            {
                return _items.Values.ToArray();
            }
            set
            {
                foreach (dynamic item in value)
                {
                    _items[item.id] = item;
                    item.SetParent(this);
                }
            }
        }

        /// <summary>
        /// Return parent 
        /// </summary>
        /// <returns></returns>
        public virtual DSLBaseActivity GetParent()
        {
            return _parent;
        }

        /// <summary>
        /// Set parent of componentes 
        /// </summary>
        /// <param name="parent"></param>
        public virtual void SetParent(DSLBaseActivity parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Get component by id 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public DSLBaseActivity GetItemByKey(string key)
        {
            // Returns null for an unknown key. A stored object that is not a `DSLBaseActivity`
            // makes the cast throw.
            if (_items.ContainsKey(key))
                return (DSLBaseActivity)_items[key];
            else
                return null;
        }

        public void RemoveItem(string key)
        {
            if (_items.ContainsKey(key))
                _items.Remove(key);
        }


        /// <summary>
        /// Set logger on memory 
        /// </summary>
        /// <param name="_logger"></param>
        public void SetLogger(Microsoft.Extensions.Logging.ILogger _logger)
        {
            logger = _logger;
        }

        /// <summary>
        /// Get logger on memory 
        /// </summary>
        /// <returns></returns>
        public Microsoft.Extensions.Logging.ILogger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Find next activity on flow by ID
        /// </summary>
        /// <returns></returns>
        public virtual DSLBaseActivity[] GetNextActivity()
        {
            List<DSLBaseActivity> actList = new List<DSLBaseActivity>();

            // A root (no parent) or a region (`startID` set) continues into its own child named by
            // `startID`. Any other activity looks up each `nextId` among its parent's children,
            // and an unknown id adds a null entry.
            if (_parent == null || !string.IsNullOrEmpty(startID)) // main element or region 
            {
                return new DSLBaseActivity[] { (DSLBaseActivity)_items[startID] };
            }


            foreach (var it in nextId)
            {
                actList.Add(_parent.GetItemByKey(it));
            }
            return actList.ToArray();
        }
        #endregion

        #region Execute

        /// <summary>
        /// The base version only writes a trace line. Subclasses put their work here, and `Execute`
        /// calls it inside its try block.
        /// </summary>
        protected virtual void InternalExecute(DSLDataContext context)
        {
            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Trace, "exec " + this.GetType().FullName.ToString() + " ");
        }
        protected virtual Task ExecuteAsync(DSLDataContext context)
        {
            InternalExecute(this.DataContext);
            return null;
        }
        public void Execute()
        {
            // Reuses whatever context was stored earlier by `SetInArguments`, `SetOutput` or a
            // previous `Execute`.
            Execute(this.DataContext);
        }
        public void Execute(DSLDataContext context)
        {
            var start = DateTime.Now;
            // The context is stored before the try block so that the catch block can write errors
            // into `DataContext`.
            _dataContext = context;

            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "Start => " + this.GetType().FullName.ToString() + "." + DisplayName + " =>[" + (id) + "] ");

            try
            {
                // Cancellation is checked only once, before the work starts. The resulting
                // `OperationCanceledException` is caught below and recorded like any other error.
                if (context.cancelToken.IsCancellationRequested)
                {
                    context.cancelToken.ThrowIfCancellationRequested();
                }
                InternalExecute(context);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so callers must check `DataContext.IsError`. The
                // activity's own `Error` and `IsError` members are left unchanged.
                this.DataContext.IsError = true;
                this.DataContext.MessageError = "[  " + ex.GetAllMessages() + "]" + Environment.NewLine + " " + ex.Source + " " + Environment.NewLine + " " + ex.StackTrace + " ";
                this.DataContext.MessageErrorShort = ex.Message + " " + Environment.NewLine + " " + ex.GetAllMessages() + " ";
                logger?.LogError("Error component [" + DisplayName + "] Message [" + this.DataContext.MessageError + "] =>[" + (id) + "] processId[" + context.ProcessID + "]");
            }

            // Timing is logged after both success and failure, measured from before the
            // cancellation check.
            var end = DateTime.Now;

            var timespan = end - start;
            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.GetType().FullName.ToString()}.{DisplayName} =>[{id}] processId[{ (context.ProcessID)}] - total time execute {(int)timespan.TotalMilliseconds} ");
        }

        #endregion

        #region functions 

        /// <summary>
        /// Resolves a parameter string to text. `$.resource.X` gives the `ConnectionString` of
        /// container item X. `$.settings.X.Y` gives the `value` of the table row named Y in
        /// container item X. Any other string containing `$.` is read from the data context, and
        /// anything else is returned unchanged.
        /// </summary>
        protected string GetValue(string parseValue)
        {
            var resp = parseValue;
            logger?.LogDebug($" Parse parameter => [ {parseValue} ]");


            if (!string.IsNullOrEmpty(parseValue))
            {
                // The indexes assume a leading `$` segment. For example, `$.settings.db.timeout`
                // splits into `$`, `settings`, `db` and `timeout`, giving container key `db` and
                // row name `timeout`.
                var parses = resp.Split('.');

                // The resource and settings markers are matched case-insensitively and anywhere in
                // the string. The general `$.` check below is case-sensitive.
                if (resp.ToLower().Contains("$.resource."))
                {
                    var value = binContainer.GetValue(parses[2]);
                    resp = ((dynamic)value).ConnectionString;
                }
                else if (resp.ToLower().Contains("$.settings."))
                {
                    var value = (JObject)binContainer.GetValue(parses[2]);
                    resp = value.SelectToken("$.table[?(@.name=='" + parses[3] + "')].value").ToString();
                }
                else if (resp.Contains("$."))
                {
                    resp = this.DataContext.GetJValue(resp).ToString();
                }
            }

            logger?.LogDebug($" Return = [{resp}]");
            return resp;
        }

        /// <summary>
        /// Uses the same branches as `GetValue` but returns a token. Data-context paths keep their
        /// JSON shape, plain literals are wrapped in a `JValue`, and a null or empty input returns
        /// null.
        /// </summary>
        protected JToken GetValueJToken(string parseValue)
        {
            JToken resp = null;
            var paramValue = parseValue;
            logger?.LogDebug($" Parse parameter => [ {parseValue} ]");


            if (!string.IsNullOrEmpty(parseValue))
            {
                var parses = paramValue.Split('.');

                if (paramValue.ToLower().Contains("$.resource."))
                {
                    var value = binContainer.GetValue(parses[2]);
                    resp = ((dynamic)value).ConnectionString;
                }
                else if (paramValue.ToLower().Contains("$.settings."))
                {
                    var value = (JObject)binContainer.GetValue(parses[2]);
                    resp = value.SelectToken("$.table[?(@.name=='" + parses[3] + "')].value").ToString();
                }
                else if (paramValue.Contains("$."))
                {
                    resp = this.DataContext.GetJToken(paramValue);
                }
                else
                    resp = new JValue(parseValue);
            }

            logger?.LogDebug($" Return => [ {resp} ]");
            return resp;
        }
        /// <summary>
        /// The type name is matched case-insensitively. For `int`, `boolean`, `decimal` and
        /// `datetime`, unparseable text yields `DBNull.Value` rather than throwing, so
        /// `("42","INT")` gives 42 and `("abc","int")` gives `DBNull`. Every other type returns the
        /// input string.
        /// </summary>
        public object ValueTypeConvert(string Value, string Type)
        {
            object valueResult;
            switch (Type.ToLower())
            {
                case "int":
                    if (int.TryParse(Value, out int valInt))
                        valueResult = valInt;
                    else
                        valueResult = DBNull.Value;
                    break;
                case "boolean":
                    if (bool.TryParse(Value, out bool valbool))
                        valueResult = valbool;
                    else
                        valueResult = DBNull.Value;
                    break;
                case "decimal":
                    if (decimal.TryParse(Value, out decimal valdec))
                        valueResult = valdec;
                    else
                        valueResult = DBNull.Value;
                    break;
                case "datetime":
                    // `TryParse` without a format provider uses the current culture, so the
                    // accepted decimal and date formats depend on the machine settings.
                    if (DateTime.TryParse(Value, out DateTime vaDate))
                        valueResult = vaDate;
                    else
                        valueResult = DBNull.Value;
                    break;
                case "string":
                case "blob":
                    valueResult = Value;
                    break;
                default:
                    valueResult = Value;
                    break;
            }

            return valueResult;
        }
        #endregion

        /// <summary>
        /// A no-op in the base class. It is meant to be overridden by activities that persist
        /// themselves.
        /// </summary>
        public virtual void Load(string path)
        {
        }

        public virtual void Save(string path)
        {
        }


        /// <summary>
        /// Delegates the copy to `DSLActivityExtension.GetDeepClone`, typed as the base class.
        /// </summary>
        public DSLBaseActivity Clone()
        {
            return DSLActivityExtension.GetDeepClone<DSLBaseActivity>(this);
        }
        /// <summary>
        /// Returns this instance. Because it is virtual, subclasses can supply a different object.
        /// </summary>
        public virtual DSLBaseActivity getSelf() => this;
    }





}
