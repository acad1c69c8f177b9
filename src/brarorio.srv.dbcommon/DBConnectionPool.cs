/*
 * Holds open connections for one provider and connection string in a concurrent FIFO queue. The
 * constructor opens minSize connections up front. Get dequeues one or, when the queue is empty,
 * creates and opens a new one. Return enqueues a connection for reuse. Connections are handed out
 * open because CreateConnection opens each one before returning it, and Get disposes a queued
 * connection that is no longer open and takes the next.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;

namespace brarorio.srv.dbcommon
{
    public class DBConnectionPool
    {
        /// <summary>
        /// Провайдер подключений
        /// </summary>
        string _ProviderName;

        /// <summary>
        /// Строка подключений
        /// </summary>
        string ConnectionString;

        /// <summary>
        /// минимальное число подключений, создаваемых при создании пула
        /// </summary>
        int _minSize = 0;

        /// <summary>
        /// максимальный размер пула
        /// </summary>
        int _maxSize = 0;

        /// <summary>
        /// конкурирующая очередь с коннектами
        /// </summary>
        ConcurrentQueue<DbConnection> queue = new ConcurrentQueue<DbConnection>();

        /// <summary>
        /// количество созданных подключений
        /// </summary>
        int createdCount = 0;

        /// <summary>
        /// создать пул заданного размера для заданной строки подключения
        /// </summary>
        public DBConnectionPool(string ProviderName, string ConnectionString, int minSize = 10, int maxSize = 100)
        {
            _ProviderName = ProviderName;
            this.ConnectionString = ConnectionString;
            _minSize = minSize;
            _maxSize = maxSize;
            // InitPool must run after the fields are set, because CreateConnection reads
            // ConnectionString and _ProviderName. For example, minSize 10 opens ten connections
            // here, and a failed open throws out of the constructor.
            InitPool();
        }

        /// <summary>
        /// получить объект подключения к БД
        /// </summary>
        public DbConnection Get()
        {
            DbConnection connection = null;
            // TryDequeue leaves connection null when the queue is empty, and that null is what
            // triggers creating a new connection.
            while (queue.TryDequeue(out connection) && connection.State != System.Data.ConnectionState.Open)
            {
                connection.Dispose();
                connection = null;
            }
            if (connection == null)
            {
                connection = CreateConnection();
            }
            return connection;
        }

        /// <summary>
        /// вернуть объект в пул
        /// </summary>
        public void Return(DbConnection conn)
        {
            // The connection is enqueued exactly as given, with no check of its state or of which
            // pool created it.
            queue.Enqueue(conn);
        }

        /// <summary>
        /// создать пул объектов подключений к БД определённого размера
        /// </summary>
        void InitPool()
        {
            // A minSize of zero or less starts the pool empty, and connections are then created
            // only on demand by Get.
            if (_minSize > 0)
            {
                try
                {
                    for (int i = 0; i < _minSize; i++)
                    {
                        queue.Enqueue(CreateConnection());
                    }
                }
                catch
                {
                    // The connections opened before the failure are closed.
                    while (queue.TryDequeue(out var opened))
                        opened.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// создать объект подключения к БД
        /// </summary>
        DbConnection CreateConnection()
        {
            if (string.IsNullOrEmpty(ConnectionString))
                throw new Exception("Не задана строка подключения");
            if (string.IsNullOrEmpty(_ProviderName))
                throw new Exception("Не задан провайдер");
            // The factory is looked up by name on every call; DBCommonProviderFactory caches it
            // after the first assembly load.
            DbConnection connection = DBCommonProviderFactory.GetFactory(_ProviderName).CreateConnection();
            createdCount++;
            connection.ConnectionString = ConnectionString;
            // A newly created connection is normally Closed, so it is opened here. Any failure in
            // Open propagates to Get or to the constructor.
            if (connection.State == System.Data.ConnectionState.Closed || connection.State == System.Data.ConnectionState.Broken)
                connection.Open();

            return connection;
        }
    }
}
