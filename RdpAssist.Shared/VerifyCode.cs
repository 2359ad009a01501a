/*
 * Creates six-digit verification codes and hashes them with the device code as salt for later
 * comparison. It also normalizes typed device codes, including full-width digits, to ASCII digits
 * and groups nine-digit codes for display.
 */
using System.Security.Cryptography;
using System.Text;

namespace RdpAssist.Shared;

/// <summary>设备验证码：六位随机数字，按设备码加盐后以 SHA-256 摘要比对。</summary>
public static class VerifyCode
{
    /// <summary>
    /// The value is uniform over 0 to 999999 and zero-padded, so 4217 becomes "004217".
    /// </summary>
    public static string Generate() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>
    /// Only code is trimmed, while deviceCode enters the hash as given, so hashing and matching
    /// need the identical device code string.
    /// </summary>
    public static string Hash(string deviceCode, string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("rdpassist-verify|" + deviceCode + "|" + code.Trim())));

    /// <summary>恒时比较，避免按字符逐步试探验证码。</summary>
    public static bool Matches(string deviceCode, string code, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        var computed = Convert.FromHexString(Hash(deviceCode, code));
        byte[] stored;
        try { stored = Convert.FromHexString(storedHash); } catch (FormatException) { return false; }
        // FromHexString accepts either case, so uppercase or lowercase stored hex both match, and
        // a length mismatch returns false.
        return CryptographicOperations.FixedTimeEquals(computed, stored);
    }

    /// <summary>把 9 位设备码按 xxx xxx xxx 分组显示。</summary>
    public static string FormatDeviceCode(string code) =>
        code.Length == 9 ? $"{code[..3]} {code.Substring(3, 3)} {code[6..]}" : code;

    /// <summary>
    /// 把用户输入的设备码归一为纯数字。客户端会给码自动加分隔空格（xxx xxx xxx），
    /// 用户改为手输或粘贴时多半照着样式带上空格、连字符甚至全角空格、全角数字。服务端按数字精确匹配，
    /// 不在这里归一就会误报"设备不存在"。
    /// </summary>
    public static string NormalizeDeviceCode(string input) =>
        new(input.Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());
}
