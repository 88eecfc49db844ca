/*
 * STAND-IN for the licence server, which is not part of this repository. It always refuses: no
 * key is valid here, so every run stays a trial. Compiled into BatchPrint.Core (see its csproj).
 */
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Licensing;

internal static class LicenseServer
{
    /// <summary>检查密钥（及离线响应码）是否有效。此替身一律拒绝。</summary>
    public static (bool Ok, string Problem) Check(string key, string? response, string requestCode) =>
        (false, L.T("许可证服务器拒绝了该密钥"));
}
