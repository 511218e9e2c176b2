/*
 * Thin wrapper over StackExchange.Redis. The multiplexer is created from appSettings RedisConn on
 * first use and shared by every instance in the process. Each instance only picks a database
 * number, so making one per call is cheap.
 */
using System;
using System.Configuration;
using StackExchange.Redis;

namespace Utility.StackExchangeRedis
{
    /// <summary>Redis 操作,全应用共用一个连接</summary>
    public class CsRedisHelper
    {
        private static readonly Lazy<ConnectionMultiplexer> Connection = new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings.Get("RedisConn")));

        private readonly IDatabase _db;

        public CsRedisHelper(int db)
        {
            _db = Connection.Value.GetDatabase(db);
        }

        public string StringGet(string key)
        {
            // A missing key converts to a null string.
            return _db.StringGet(key);
        }

        public bool StringSet(string key, string value)
        {
            return _db.StringSet(key, value);
        }

        public bool KeyDelete(string key)
        {
            return _db.KeyDelete(key);
        }
    }
}
