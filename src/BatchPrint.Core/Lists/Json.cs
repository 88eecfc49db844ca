/*
 * One shared serializer configuration for every JSON file. Because writing skips nulls, unset
 * override fields vanish from saved files and read back as null, which keeps ItemOverrides sparse.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchPrint.Core.Lists;

public static class Json
{
    /// <summary>
    /// 中文不转义成 \uXXXX（肉眼得认路径名），空值不写，枚举写名字，属性名不分大小写。
    /// 整链的 JSON 文件都走这一份；别处再 new JsonSerializerOptions 是不一致的常见来源。
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
    };
}
