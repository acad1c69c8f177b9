/*
 * Runs RabbitMQ operations as a workflow activity. InternalExecute reads CommandType and
 * DataSource from Properties, resolves the connection string through GetResourceString and fetches
 * a connection from binContainer.ResourcePop, passing CreateConnection as the way to build one. It
 * then hands the connection to one of four operations: read one message, read a batch up to a
 * limit, wait for the message carrying a given correlation id, or publish. The read operations
 * turn each message's properties, JSON body and headers into a JObject and store it in DataContext
 * under the Output path. ConnectionString must be set before ResourcePop runs, because
 * CreateConnection takes no arguments and reads the field.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLRabbitMQ : DSLBaseActivity
    {
        /// <summary>
        /// Written by InternalExecute from GetResourceString before the connection lookup;
        /// CreateConnection reads it when called back.
        /// </summary>
        private String ConnectionString = String.Empty;


        /// <summary>
        /// Takes host, port, user name and password from ConnectionString parsed as a URI, and
        /// returns the connection inside an objConnect wrapper, whose connection member
        /// InternalExecute reads.
        /// </summary>
        private object CreateConnection()
        {
            if (String.IsNullOrEmpty(ConnectionString))
                throw new Exception("Не задана строка подключения");

            UriBuilder connectionUri = new UriBuilder(ConnectionString);

            var factory = new ConnectionFactory()
            {
                HostName = connectionUri.Host,
                Port = ((connectionUri.Port != -1) ? connectionUri.Port : 5672),
                UserName = connectionUri.UserName,
                Password = connectionUri.Password
            };

            return new objConnect<IConnection>(factory.CreateConnection());

        }

        /// <summary>
        /// Resolves DataSource into a connection string; the checks run in order and are
        /// case-insensitive, but the parts come from the original string. "$.resource.X" takes
        /// ConnectionString of container entry X; "$.settings.X.Y" takes token Y of JObject X; any
        /// other "$." path is read from DataContext; anything else is returned literally.
        /// </summary>
        private string GetResourceString()
        {
            string res = this.DataSource;
            string[] dataSourceParts = this.DataSource.Split(new char[] { '.' });
            if (this.DataSource.ToLower().Contains("$.resource."))
            {
                // Index 2 is the name after "$.resource."; any later parts are ignored.
                dynamic source = this.binContainer.GetValue(dataSourceParts[2]);
                res = source.ConnectionString;
            }
            else if (this.DataSource.ToLower().Contains("$.settings."))
            {
                JObject source = (JObject)this.binContainer.GetValue(dataSourceParts[2]);

                // Example: "$.settings.mq.url" splits into ["$","settings","mq","url"], so entry
                // "mq" is queried with "$.url"; only part 3 is used, so "$.settings.mq.a.b"
                // queries "$.a".
                res = source.SelectToken($"$.{dataSourceParts[3]}").ToString();
            }
            else if (this.DataSource.ToLower().Contains("$."))
            {
                var source = this.DataContext.GetJValue(this.DataSource);

                res = source.ToString();
            }

            return res;
        }


        protected override void InternalExecute(DSLDataContext context)
        {
            // Matched case-sensitively in the switch below; an unknown value does nothing, though
            // the connection has already been fetched by then.
            string CommandType = this.Properties["CommandType"].Value;
            this.DataSource = this.Properties["DataSource"].Value;
            this.ConnectionString = this.GetResourceString();

            var tstamp = System.DateTime.Now;

            // The lookup is keyed by connection string and ProcessId; the result is dynamic, so
            // its connection member is resolved at run time.
            dynamic connection = this.binContainer.ResourcePop(this.ConnectionString, this.ProcessId, this.CreateConnection);

            {
                // The logged time covers only the lookup, including building a connection if one
                // was made.
                TimeSpan executeTime = System.DateTime.Now - tstamp;
                logger?.Log(Microsoft.Extensions.Logging.LogLevel.Information, $"Load connection factory RabbitMQ {this.DisplayName}:{this.id}:{this.GetType().FullName.ToString()} - execute, total time execute {(int)executeTime.TotalMilliseconds}");
            }

            switch (CommandType)
            {
                case "GET":
                    ExecuteGet(connection.connection);
                    break;

                case "PUT":
                    ExecutePut(connection.connection);
                    break;

                case "GETALL":
                    ExecuteGetAll(connection.connection);
                    break;

                case "CONSUME":
                    ExecuteConsume(connection.connection);
                    break;

                default:
                    break;

            }


        }


        /// <summary>
        /// Pulls messages one by one with BasicGet until the queue reports none or limit messages
        /// are read, and stores them as a JArray under Output.
        /// </summary>
        void ExecuteGetAll(IConnection rbmqConnect)
        {

            string szOutput = GetValue(this.Properties["Output"].Value);
            string szExchName = GetValue(this.Properties["Exchange"].Value) ?? "";
            string szQName = GetValue(this.Properties["Queue"].Value);
            // Read raw, not through GetValue; a missing value means false, and Boolean.Parse
            // accepts only "true" or "false" in any case.
            bool whenCancel = Boolean.Parse(this.Properties["WhenDataNullCancel"].Value ?? "false");
            // Int32.Parse throws when limit is missing or not a number; 0 means 1000.
            int limit = Int32.Parse(GetValue(this.Properties["limit"].Value));
            limit = (limit == 0) ? 1000 : limit;

            JArray dataRecords = new JArray();

            using (IModel model = rbmqConnect.CreateModel())
            {
                int count = 0;
                while (true)
                {
                    // With autoAck false the broker keeps the message until BasicAck below; a null
                    // result means the queue is empty.
                    BasicGetResult ea = model.BasicGet(szQName, false);

                    if(ea == null)
                    {
                        break;
                    }

                    string resultString = Encoding.UTF8.GetString(ea.Body.ToArray());
                    var properties = ea.BasicProperties;

                    dynamic resMSG = new JObject();


                    resMSG.AppId = properties.AppId;
                    resMSG.MessageId = properties.MessageId;
                    resMSG.CorrelationId = properties.CorrelationId;
                    resMSG.Persistent = properties.Persistent;
                    resMSG.ReplyTo = properties.ReplyTo;
                    resMSG.Timestamp = properties.Timestamp.ToString();
                    resMSG.MessageType = properties.Type;
                    // JObject.Parse accepts only a JSON object; a body that is an array, a scalar
                    // or not JSON throws here.
                    resMSG.Body = JObject.Parse(resultString);
                    if (properties.Headers != null)
                    {
                        resMSG.Headers = new JArray();
                        foreach (string key in properties.Headers.Keys)
                        {
                            dynamic header = new JObject();
                            header.Name = key;
                            header.Value = HeaderValue(properties.Headers[key]);
                            ((JArray)resMSG.Headers).Add(header);
                        }
                    }

                    // Acknowledged once read, so a message that cannot be read stays in the queue.
                    model.BasicAck(ea.DeliveryTag, false);
                    dataRecords.Add(resMSG);


                    // Example with limit 3: the checks see count 0, 1, then 2, and 2 >= 2 stops
                    // after the third message, so exactly limit messages are taken.
                    if (count >= limit - 1)
                        break;

                    count++;

                }

                // Only an empty batch cancels; then Output is not written at all.
                if (whenCancel && dataRecords.Count == 0)
                {
                    this.DataContext.IsCancel = true;
                    logger?.Log(Microsoft.Extensions.Logging.LogLevel.Information, "Queue is empty " + szQName + " !!! " + this.DisplayName + ":" + this.id + ":" + this.GetType().FullName.ToString());
                    return;
                }
            }

            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}:{szOutput}:{dataRecords}");

            // The array may hold fewer than limit messages when the queue ran dry first.
            this.DataContext.SetValue(szOutput, dataRecords);
        }

        /// <summary>
        /// Registers a consumer on Queue and spins on the calling thread until the handler has
        /// stored a matching message or consumetimeout milliseconds pass. Only a message whose
        /// CorrelationId equals the CorrelationId property is written to Output and acknowledged;
        /// on timeout Output is left unchanged.
        /// </summary>
        void ExecuteConsume(IConnection rbmqConnect)
        {
            bool bStop = false;
            string szOutput = GetValue(this.Properties["Output"].Value);
            string szExchName = GetValue(this.Properties["Exchange"].Value) ?? "";
            string szQName = GetValue(this.Properties["Queue"].Value);
            bool whenCancel = Boolean.Parse(this.Properties["WhenDataNullCancel"].Value ?? "false");

            // Int32.Parse throws when consumetimeout is missing or not a number.
            int iTimeOut = Int32.Parse(GetValue(this.Properties["consumetimeout"].Value));

            string szMessageType = GetValue(this.Properties["MessageType"].Value);
            string szMessageId = GetValue(this.Properties["MessageId"].Value);
            string correlationId = GetValue(this.Properties["CorrelationId"].Value);

            
            // One tag is shared by BasicConsume and both BasicCancel calls, so each cancel targets
            // this consumer.
            var _consumerTag = Guid.NewGuid().ToString("D");

            using (IModel channel = rbmqConnect.CreateModel())
            {
                // No limit on unacknowledged messages, so that the consumer sees past messages of
                // other receivers; those stay unacknowledged and go back to the queue when the
                // channel closes.
                uint prefetchSize = 0;
                ushort prefetchCount = 0;
                bool isGlobal = false;
                channel.BasicQos(prefetchSize, prefetchCount, isGlobal);

                var consumer = new EventingBasicConsumer(channel);
                // The handler runs on the client's delivery thread; bStop is a captured local
                // shared with the waiting loop below.
                consumer.Received += (model, ea) =>
                {
                    var body = ea.Body.ToArray();

                    var properties = ea.BasicProperties;

                    var resultString = Encoding.UTF8.GetString(body);

                    // string.Equals compares ordinally and treats two nulls as equal, so a null
                    // correlationId matches messages that carry none.
                    if (string.Equals(properties.CorrelationId, correlationId)) {

                        dynamic resMSG = new JObject();

                        resMSG.AppId = properties.AppId;
                        resMSG.MessageId = properties.MessageId;
                        resMSG.CorrelationId = properties.CorrelationId;
                        resMSG.Persistent = properties.Persistent;
                        resMSG.ReplyTo = properties.ReplyTo;
                        resMSG.Timestamp = properties.Timestamp.ToString();
                        resMSG.MessageType = properties.Type;
                        resMSG.Body = JObject.Parse(resultString);
                        if (properties.Headers != null)
                        {
                            resMSG.Headers = new JArray();
                            foreach (string key in properties.Headers.Keys)
                            {
                                dynamic header = new JObject();
                                header.Name = key;
                                header.Value = HeaderValue(properties.Headers[key]);
                                ((JArray)resMSG.Headers).Add(header);

                            }
                        }

                        logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}:{szOutput}:{resMSG}");

                        this.DataContext.SetValue(szOutput, resMSG);

                        // Output is written and the message acknowledged before bStop is set, so
                        // the waiting loop sees the result once it exits.
                        channel.BasicAck(ea.DeliveryTag, false);
                        channel.BasicCancel(_consumerTag);
                        bStop = true;
                    }
                    else
                    {
                        // Left unacknowledged for its own receiver.
                    }
                };

                channel.BasicConsume(szQName, false, _consumerTag, consumer);

                // Example: consumetimeout 5000 waits at most five seconds from this point.
                var endTime = System.DateTime.Now.AddMilliseconds(iTimeOut);

                // Exits on the first of two events: the handler setting bStop, or the clock
                // passing endTime.
                while ((System.DateTime.Now <= endTime) && (!bStop)){ }

                // The handler has already cancelled when it matched; otherwise the consumer is
                // cancelled here before the channel closes.
                if(!bStop)
                    channel.BasicCancel(_consumerTag);

            }


        }

        /// <summary>
        /// Reads at most one message with BasicGet and stores it as a JObject under Output.
        /// </summary>
        void ExecuteGet(IConnection rbmqConnect)
        {

            string szOutput = GetValue(this.Properties["Output"].Value);
            string szExchName = GetValue(this.Properties["Exchange"].Value) ?? "";
            string szQName = GetValue(this.Properties["Queue"].Value);
            bool whenCancel = Boolean.Parse(this.Properties["WhenDataNullCancel"].Value ?? "false");

            using (IModel model = rbmqConnect.CreateModel())
            {
                BasicGetResult ea = model.BasicGet(szQName, false);

                // An empty queue cancels the data context only when WhenDataNullCancel is true;
                // otherwise the method returns without writing Output.
                if ((ea == null) && whenCancel)
                {
                    this.DataContext.IsCancel = true;
                    logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "Queue is empty " + szQName + " !!! " + this.DisplayName + ":" + this.id + ":" + this.GetType().FullName.ToString());
                    return;
                }
                if (ea == null)
                    return;

                string resultString = Encoding.UTF8.GetString(ea.Body.ToArray());
                var properties = ea.BasicProperties;

                dynamic resMSG = new JObject();


                resMSG.AppId = properties.AppId;
                resMSG.MessageId = properties.MessageId;
                resMSG.CorrelationId = properties.CorrelationId;
                resMSG.Persistent = properties.Persistent;
                resMSG.ReplyTo = properties.ReplyTo;
                resMSG.Timestamp = properties.Timestamp.ToString();
                resMSG.MessageType = properties.Type;
                // JObject.Parse throws for a body that is not a JSON object.
                resMSG.Body = JObject.Parse(resultString);
                if (properties.Headers != null)
                {
                    resMSG.Headers = new JArray();
                    foreach (string key in properties.Headers.Keys)
                    {
                        dynamic header = new JObject();
                        header.Name = key;
                        header.Value = HeaderValue(properties.Headers[key]);
                        ((JArray)resMSG.Headers).Add(header);

                    }
                }

                // Acknowledged once read, so a message that cannot be read stays in the queue.
                model.BasicAck(ea.DeliveryTag, false);

                logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}:{szOutput}:{resMSG}");

                this.DataContext.SetValue(szOutput, resMSG);
            }
        }

        /// <summary>
        /// Publishes Body as UTF-8 to Exchange with Queue as the routing key; an empty exchange
        /// name is the default exchange, which routes to the queue of that name.
        /// </summary>
        void ExecutePut(IConnection rbmqConnect)
        {
            var tstamp = System.DateTime.Now;

            string szBody = GetValue(this.Properties["Body"].Value);
            string szExchName = GetValue(this.Properties["Exchange"].Value) ?? "";
            string szQName = GetValue(this.Properties["Queue"].Value);

            string szMessageType = GetValue(this.Properties["MessageType"].Value);
            string szMessageId = GetValue(this.Properties["MessageId"].Value);
            string correlationId = GetValue(this.Properties["CorrelationId"].Value);

            // Read as text and passed on only when it is a positive integer.
            string expired = GetValue(this.Properties["Expiration"].Value);

            {
                TimeSpan executeTime = System.DateTime.Now - tstamp;
                logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}: Метод ExecutePUT.INITVAR - execute, total time execute {(int)executeTime.TotalMilliseconds}");
            }

            // The clock is reset once here, so the PUBLISH log below also includes the time spent
            // creating the channel.
            tstamp = System.DateTime.Now;

            using (IModel model = rbmqConnect.CreateModel())
            {

                {
                    TimeSpan executeTime = System.DateTime.Now - tstamp;
                    logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}: Метод ExecutePUT.CREATEMODEL - execute, total time execute {(int)executeTime.TotalMilliseconds}");
                }

                IBasicProperties basicProperties = model.CreateBasicProperties();
                // Headers come first; Type is always assigned, while MessageId, AppId and
                // CorrelationId are set only when non-empty.
                InitMsgHeaders(basicProperties);
                basicProperties.Type = szMessageType;
                if (!String.IsNullOrEmpty(szMessageId)) basicProperties.MessageId = szMessageId;
                // AppId carries the activity's ProcessId.
                if (!String.IsNullOrEmpty(this.ProcessId)) basicProperties.AppId = this.ProcessId;
                if (!String.IsNullOrEmpty(correlationId)) basicProperties.CorrelationId = correlationId;

                // Expiration is the per-message TTL in milliseconds: "60000" sets 60 seconds,
                // while "0", "-5" or "abc" set none.
                if (Int32.TryParse(expired, out int ttl) && ttl > 0)
                {
                    basicProperties.Expiration = expired;
                }

                var messageBodyBytes = Encoding.UTF8.GetBytes(szBody);


                model.BasicPublish(szExchName, szQName, basicProperties, messageBodyBytes);

                {
                    TimeSpan executeTime = System.DateTime.Now - tstamp;
                    logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"{this.DisplayName}: Метод ExecutePUT.PUBLISH - execute, total time execute {(int)executeTime.TotalMilliseconds}");
                }

            }
        }

        /// <summary>
        /// A header's value: a byte string as text, anything else (a number, a table of the broker) as JSON.
        /// </summary>
        private static JToken HeaderValue(object value)
        {
            // A byte array is decoded as UTF-8 text; anything else is turned into a JToken by
            // JToken.FromObject.
            return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : JToken.FromObject(value);
        }

        /// <summary>
        /// Replaces the outgoing headers with the Key/Value pairs from the Headers property,
        /// resolving each value through GetValue.
        /// </summary>
        private void InitMsgHeaders(IBasicProperties basicProperties)
        {
            var headersField = this.Properties["Headers"];

            // Cleared first, so no header set earlier on these properties survives.
            basicProperties.ClearHeaders();

                // With no entries the headers stay cleared.
                if (this.Properties["Headers"].Values.Count > 0)
                {
                    if (basicProperties.Headers == null)
                    {
                        basicProperties.Headers = new Dictionary<string, object>();
                    }

                    foreach (Zingy.helpers.mnField obj in headersField.Values.Values)
                    {
                        // Dictionary.Add throws if two entries share a Key.
                        basicProperties.Headers.Add(obj.Values["Key"].Value, GetValue(obj.Values["Value"].Value));
                    }

                }
           
        }


    }
}
