/*
 * Keeps one DBConnectionPool for each connection string in a static dictionary that is shared
 * across all callers. AddPool must run for a string before Get is called with it. Return finds the
 * pool that Get took the connection from, since a provider may rewrite the connection's
 * ConnectionString on Open; a connection that Get did not give out is looked up by that string.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;

namespace brarorio.srv.dbcommon
{
    public static class DBConnectionFactory
        {
        /// <summary>
        /// пулы коннектов по строкам подключения
        /// </summary>
        static ConcurrentDictionary<string, DBConnectionPool> connectionPools = new ConcurrentDictionary<string, DBConnectionPool>();

        /// <summary>
        /// пул, из которого Get выдал подключение
        /// </summary>
        static ConditionalWeakTable<DbConnection, DBConnectionPool> connectionOwners = new ConditionalWeakTable<DbConnection, DBConnectionPool>();

        /// <summary>
        /// Добавить connection pool в список доступных пулов
        /// </summary>
        public static void AddPool(string ProviderName, string ConnectionString, int minSize, int maxSize)
        {
            DBConnectionPool pool = null;
            // If a pool already exists for this string, it is kept even when the provider or sizes
            // differ, so repeated calls change nothing.
            lock (connectionPools)
            {
                if (!connectionPools.TryGetValue(ConnectionString, out pool)){
                    pool = new DBConnectionPool(ProviderName, ConnectionString, minSize, maxSize);
                    connectionPools.TryAdd(ConnectionString, pool);
                }
            }
        }

        /// <summary>
        /// получить объект подключения к БД из пула подключений
        /// </summary>
        /// <param name="ConnectionString">строка подключения</param>
        public static object Get(string ConnectionString)
        {
            DbConnection connection = null;
            DBConnectionPool pool;
            // Get only looks the pool up and never creates one; pools come only from AddPool.
            connectionPools.TryGetValue(ConnectionString, out pool);
            connection = pool.Get();
            connectionOwners.AddOrUpdate(connection, pool);
            return connection;
        }

        /// <summary>
        /// вернуть объект подключения в пул
        /// </summary>
        /// <param name="cn">объект подключения</param>
        public static void Return(DbConnection cn)
        {
            DBConnectionPool pool;
            // A connection whose pool is not found is not stored anywhere and is simply left
            // with the caller.
            if (connectionOwners.TryGetValue(cn, out pool))
                connectionOwners.Remove(cn);
            else
                connectionPools.TryGetValue(cn.ConnectionString, out pool);
            if (pool != null)
                pool.Return(cn);
        }
    }
}
