/*
 * Declares RabbitMQ exchanges, binds queues to them and declares queues, as two DSL activities
 * driven by their Properties. Each activity resolves its DataSource into a connection string,
 * stores it in a field and asks binContainer.ResourcePop for a connection, passing
 * CreateConnection as the factory delegate. The result's dynamic connection member is then used to
 * open a channel for a single declare or bind call. The two classes repeat the same connection and
 * resolution code.
 */
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    /// <summary>
    /// Exchange activity: CommandType "CREATE" declares an exchange, "BIND" binds a queue to one,
    /// and any other value only obtains the connection.
    /// </summary>
    [Serializable]
    public class DSLRabbitExchangeDDL : DSLBaseActivity
    {
        #region CreateConnection
        /// <summary>
        /// CreateConnection takes no arguments and reads this field, so InternalExecute must set it
        /// before calling ResourcePop.
        /// </summary>
        string ConnectionString = string.Empty;
        private object CreateConnection()
        {
            if (string.IsNullOrEmpty(ConnectionString)) throw (new Exception("Не задана строка подключения"));
            UriBuilder uri = new UriBuilder(ConnectionString);
            ConnectionFactory cFactory = new ConnectionFactory()
            {
                HostName = uri.Host,
                Port = (uri.Port != -1) ? uri.Port : 5672,
                UserName = uri.UserName,
                Password = uri.Password
            };
            return new objConnect<IConnection>(cFactory.CreateConnection());
        }
        /// <summary>
        /// The DataSource check ignores case, but the split keeps the original text.
        /// "$.resource.Rabbit" yields prs[2] "Rabbit", whose ConnectionString is used.
        /// "$.settings.Main.Rabbit" selects "$.Rabbit" from the JObject "Main". Any other "$." path
        /// is read from DataContext, and text without "$." is returned as is. The specific prefixes
        /// are tested first because they also contain "$.".
        /// </summary>
        private string GetResourceString()
        {
            string connectionString = DataSource;
            var prs = DataSource.Split('.');
            if (DataSource.ToLower().Contains("$.resource."))
            {
                dynamic o = binContainer.GetValue(prs[2]);
                connectionString = o.ConnectionString;
            }
            else
            if (DataSource.ToLower().Contains("$.settings."))
            {
                JObject o = (JObject)binContainer.GetValue(prs[2]);
                connectionString = o.SelectToken("$." + prs[3]).ToString();
            }
            else
            if (DataSource.ToLower().Contains("$."))
            {
                connectionString = DataContext.GetJValue(DataSource).ToString();
            }
            return connectionString;
        }
        #endregion

        protected override void InternalExecute(DSLDataContext context)
        {
            string Command = Properties["CommandType"].Value;
            DataSource = Properties["DataSource"].Value;

            ConnectionString = GetResourceString();

            DateTime start = DateTime.Now;
            // The timing covers only ResourcePop, including CreateConnection if that delegate is
            // invoked.
            dynamic rbmqConnect = binContainer.ResourcePop(ConnectionString, ProcessId, new ResourceCreate(CreateConnection));
            TimeSpan elapsed = DateTime.Now - start;
            if (logger != null) logger.Log(LogLevel.Information, $"Load connection factory RabbitMQ {DisplayName}:{id}:{GetType().FullName.ToString()} - execute, total time execute {(int)elapsed.TotalMilliseconds}");
            // Command matching is case-sensitive, so "create" falls to the default and does
            // nothing.
            switch (Command)
            {
                case "CREATE":
                    ExecuteCreate(rbmqConnect.connection);
                    break;
                case "BIND":
                    ExecuteBind(rbmqConnect.connection);
                    break;
                default:
                    break;
            }
        }
        void ExecuteBind(IConnection rbmqConnect)
        {
            string outputName = GetValue(Properties["Output"].Value); // Переменная для выходных данных процесса
            // A null exchange becomes "", which the check below treats as nothing to bind.
            string exchangeName = (string)GetValue(Properties["Exchange"].Value) ?? "";
            string queueName = (string)GetValue(Properties["Queue"].Value);

            if (!string.IsNullOrEmpty(exchangeName))
            {
                using (var channel = rbmqConnect.CreateModel())
                {
                    // The queue name also serves as the routing key. The channel is disposed right
                    // after the single bind.
                    channel.QueueBind(queueName, exchangeName, queueName);
                }
            }
        }
        void ExecuteCreate(IConnection rbmqConnect)
        {
            string outputName = GetValue(Properties["Output"].Value); // Переменная для выходных данных процесса
            string exchangeName = (string)GetValue(Properties["Exchange"].Value) ?? "";
            // bool.Parse accepts only "true"/"false" (any case) and throws otherwise. These parses
            // run before the exchange check, so bad values fail even when no exchange is named.
            bool durable = bool.Parse(GetValue(Properties["durable"].Value));
            bool autoDelete = bool.Parse(GetValue(Properties["autoDelete"].Value));
            string type = GetValue(Properties["type"].Value);
            string queueName = GetValue(Properties["Queue"].Value);
            if (!string.IsNullOrEmpty(exchangeName))
            {
                using (var channel = rbmqConnect.CreateModel())
                {
                    // The type string is passed unchecked to the broker, which decides whether it
                    // is a valid exchange type.
                    channel.ExchangeDeclare(exchangeName, type, durable, autoDelete);
                }
            }
        }
    }
    /// <summary>
    /// Queue activity: always declares one queue, without a CommandType switch.
    /// </summary>
    [Serializable]
    public class DSLRabbitQueueDDL : DSLBaseActivity
    {
        #region CreateConnection
        /// <summary>
        /// Set in InternalExecute before ResourcePop, because CreateConnection reads it.
        /// </summary>
        string ConnectionString = string.Empty;
        private object CreateConnection()
        {
            if (string.IsNullOrEmpty(ConnectionString)) throw (new Exception("Не задана строка подключения"));
            UriBuilder uri = new UriBuilder(ConnectionString);
            ConnectionFactory cFactory = new ConnectionFactory()
            {
                HostName = uri.Host,
                Port = (uri.Port != -1) ? uri.Port : 5672,
                UserName = uri.UserName,
                Password = uri.Password
            };
            return new objConnect<IConnection>(cFactory.CreateConnection());
        }
        private string GetResourceString()
        {
            string connectionString = DataSource;
            var prs = DataSource.Split('.');
            if (DataSource.ToLower().Contains("$.resource."))
            {
                dynamic o = binContainer.GetValue(prs[2]);
                connectionString = o.ConnectionString;
            }
            else
            if (DataSource.ToLower().Contains("$.settings."))
            {
                JObject o = (JObject)binContainer.GetValue(prs[2]);
                connectionString = o.SelectToken("$." + prs[3]).ToString();
            }
            else
            if (DataSource.ToLower().Contains("$."))
            {
                connectionString = DataContext.GetJValue(DataSource).ToString();
            }
            return connectionString;
        }
        #endregion
        private void ExecuteCreate(IConnection rbmqConnect)
        {
            string outputName = GetValue(Properties["Output"].Value); // Переменная для выходных данных процесса
            // All three flags must be "true"/"false" strings, or bool.Parse throws before a
            // channel is opened.
            bool durable = bool.Parse(GetValue(Properties["durable"].Value));
            bool autoDelete = bool.Parse(GetValue(Properties["autoDelete"].Value));
            bool exclusive = bool.Parse(GetValue(Properties["exclusive"].Value));
            string queueName = GetValue(Properties["Queue"].Value);
            // Unlike the exchange activity, there is no empty-name guard here; the queue name goes
            // straight to QueueDeclare.
            using (var channel = rbmqConnect.CreateModel())
            {
                var queueDeclare = channel.QueueDeclare(queue: queueName,
                    durable: durable,
                    exclusive: exclusive,
                    autoDelete: autoDelete,
                    arguments: null);
            }
        }
        protected override void InternalExecute(DSLDataContext context)
        {
            DataSource = Properties["DataSource"].Value;
            ConnectionString = GetResourceString();

            DateTime start = DateTime.Now;
            dynamic rbmqConnect = binContainer.ResourcePop(ConnectionString, ProcessId, new ResourceCreate(CreateConnection));
            TimeSpan elapsed = DateTime.Now - start;
            // Logs at Debug, whereas the exchange activity logs the same timing at Information.
            if (logger != null) logger.Log(LogLevel.Debug, $"Load connection factory RabbitMQ {DisplayName}:{id}:{GetType().FullName.ToString()} - execute, total time execute {(int)elapsed.TotalMilliseconds}");

            ExecuteCreate(rbmqConnect.connection);
        }
    }

}
