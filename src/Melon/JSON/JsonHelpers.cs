/*
 * Reads the value stored under a key in a JObject as text, returning the fallback when the key is
 * absent.
 */
using Newtonsoft.Json.Linq;

namespace Melon.JSON
{
    public static class JsonHelpers
    {
        public static string JObjectSafeGetString(JObject obj, string key, string alt = "")
        {
            JToken jt = null;

            if (obj.TryGetValue(key, out jt))
                return jt + "";

            return alt;
        }
    }
}
