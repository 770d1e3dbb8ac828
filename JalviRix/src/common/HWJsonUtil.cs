/*
 * Thin static wrappers over Newtonsoft.Json's JsonConvert with default settings, used to turn
 * upload responses into typed objects.
 */
using Newtonsoft.Json;

namespace JalviRix.common
{
    public class HWJsonUtil
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}
