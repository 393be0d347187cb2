using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELTARO.Services
{
    /// <summary>
    /// 把 JSON 解析成普通对象：对象为 Dictionary&lt;string, object&gt;，数组为 List&lt;object&gt;（IList），
    /// 其余为 string / long / double / bool / null。日期字符串保持原文。
    /// </summary>
    public static class Json
    {
        public static object Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None })
                return Plain(JToken.ReadFrom(reader));
        }

        static object Plain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var p in ((JObject)token).Properties()) dict[p.Name] = Plain(p.Value);
                    return dict;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var item in (JArray)token) list.Add(Plain(item));
                    return list;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>取对象的一个键；obj 不是对象（包括 null）或没有该键时返回 null。</summary>
        public static object Get(object obj, string key)
        {
            var dict = obj as IDictionary<string, object>;
            object value;
            return dict != null && key != null && dict.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>取一个键的文本：数字按不变区域格式（450 → "450"），布尔为 "true" / "false"。</summary>
        public static string Str(object obj, string key)
        {
            object value = Get(obj, key);
            if (value == null) return null;
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
