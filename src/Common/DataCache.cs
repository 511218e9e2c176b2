/*
 * Wraps the process-wide HttpRuntime cache, so every request in the application sees the same
 * values; Insert replaces an existing key.
 */
using System.Web;

namespace Common
{
    /// <summary>应用程序内缓存</summary>
    public class DataCache
    {
        public static object GetCache(string key)
        {
            return HttpRuntime.Cache[key];
        }

        public static void SetCache(string key, object value)
        {
            HttpRuntime.Cache.Insert(key, value);
        }
    }
}
