/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert that turn objects into JSON text and parse text
 * into an untyped token tree.
 */
using Newtonsoft.Json;

namespace TALVARIO.Util;
public static class JsonHelper
{
    /// <summary>
    /// 对象序列化为Json
    /// </summary>
    public static string Serialize(object obj)
    {
        return JsonConvert.SerializeObject(obj);
    }

    /// <summary>
    /// Json转为对象（JObject、JArray或JValue）
    /// </summary>
    public static object ConvertJson(string json)
    {
        return JsonConvert.DeserializeObject(json);
    }
}
