/*
 * Keeps the licence of the current user: the key and the activation response live in a file in
 * the user's data folder. Whether a key is valid is decided only by the licence server, both when
 * it is registered and each time the state is read; without a licence the product runs as a
 * trial and marks every printed sheet. The request code ties an offline activation to this
 * machine, this user and the product's major version.
 */
using System.Security.Cryptography;
using System.Text;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Licensing;

public sealed record LicenseState(bool IsLicensed, string? Problem, string? Key);

public static class LicenseManager
{
    static string StoreFile => Path.Combine(AppPaths.DataDir, "license.txt");

    public static int ProductMajorVersion => typeof(LicenseManager).Assembly.GetName().Version?.Major ?? 1;

    /// <summary>
    /// Read and checked once: PrintRunner asks IsTrial for every sheet it draws. Register and
    /// Unregister replace it.
    /// </summary>
    static LicenseState? _current;

    public static LicenseState Current => _current ??= Read();

    static LicenseState Read()
    {
        string[] saved;
        try { saved = File.Exists(StoreFile) ? File.ReadAllLines(StoreFile) : []; }
        catch (IOException e) { return new LicenseState(false, e.Message, null); }
        if (saved.Length == 0 || saved[0].Length == 0) return new LicenseState(false, null, null);
        string? response = saved.Length > 1 && saved[1].Length > 0 ? saved[1] : null;
        var (ok, problem) = LicenseServer.Check(saved[0], response, RequestCode());
        return new LicenseState(ok, ok ? null : problem, saved[0]);
    }

    public static bool IsTrial => !Current.IsLicensed;

    public static LicenseState Register(string key, string? response)
    {
        key = key.Trim();
        response = string.IsNullOrWhiteSpace(response) ? null : response.Trim();
        var (ok, problem) = LicenseServer.Check(key, response, RequestCode());
        if (!ok) return new LicenseState(false, problem, key);
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllLines(StoreFile, [key, response ?? ""]);
        return _current = new LicenseState(true, null, key);
    }

    public static void Unregister()
    {
        if (File.Exists(StoreFile)) File.Delete(StoreFile);
        _current = null;
    }

    /// <summary>离线激活请求码：机器名、用户名和主版本号的摘要，按 5 组 5 位写出。</summary>
    public static string RequestCode()
    {
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}|{Environment.UserName}|BatchPrint {ProductMajorVersion}"));
        const string digits = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        var sb = new StringBuilder($"BP{ProductMajorVersion}");
        for (int i = 0; i < 25; i++)
        {
            if (i % 5 == 0) sb.Append('-');
            sb.Append(digits[h[i] % digits.Length]);
        }
        return sb.ToString();
    }

    public static string Describe(LicenseState s) => s.IsLicensed
        ? L.F("已授权（{0}.x）：{1}", ProductMajorVersion, Mask(s.Key ?? ""))
        : s.Key is null
            ? L.T("试用版：打印的每一页都带有试用水印")
            : L.F("许可证无效（{0}），按试用版运行", Mask(s.Key));

    static string Mask(string key) => key.Length <= 5 ? key : new string('*', key.Length - 5) + key[^5..];
}
