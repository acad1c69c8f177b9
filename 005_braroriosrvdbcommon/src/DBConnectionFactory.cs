/*
 * Keeps one DBConnectionPool for each connection string in a static dictionary that is shared
 * across all callers. AddPool must run for a string before Get is called with it. Return finds the
 * pool through the connection's ConnectionString property, so the connection must report the same
 * string its pool was registered under.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;

namespace brarorio.srv.dbcommon
{
    public static class DBConnectionFactory
        {
        /// <summary>
        /// пулы коннектов по строкам подключения
        /// </summary>
        static ConcurrentDictionary<string, DBConnectionPool> connectionPools = new ConcurrentDictionary<string, DBConnectionPool>();

        /// <summary>
        /// Добавить connection pool в список доступных пулов
        /// </summary>
        public static void AddPool(string ProviderName, string ConnectionString, int minSize, int maxSize)
        {
            DBConnectionPool pool = null;
            // If a pool already exists for this string, it is kept even when the provider or sizes
            // differ, so repeated calls change nothing.
            if (!connectionPools.TryGetValue(ConnectionString, out pool)){
                pool = new DBConnectionPool(ProviderName, ConnectionString, minSize, maxSize);
                connectionPools.TryAdd(ConnectionString, pool);
            }
        }

        /// <summary>
        /// получить объект подключения к БД из пула подключений
        /// </summary>
        /// <param name="ConnectionString">строка подключения</param>
        public static object Get(string ConnectionString)
        {
            object connection = null;
            DBConnectionPool pool;
            // Get only looks the pool up and never creates one; pools come only from AddPool.
            connectionPools.TryGetValue(ConnectionString, out pool);
            connection = pool.Get();
            return connection;
        }

        /// <summary>
        /// вернуть объект подключения в пул
        /// </summary>
        /// <param name="cn">объект подключения</param>
        public static void Return(DbConnection cn)
        {
            DBConnectionPool pool;
            // A connection whose string matches no pool is not stored anywhere and is simply left
            // with the caller.
            connectionPools.TryGetValue(cn.ConnectionString, out pool);
            if (pool != null)
                pool.Return(cn);
        }
    }
}
