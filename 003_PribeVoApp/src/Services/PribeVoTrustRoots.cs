/*
 * Holds the licence and release key ids and PEM public keys as constants, and exposes each one
 * through a getter that runs EnsureConfigured first. EnsureConfigured throws
 * InvalidOperationException if either id starts with, or either PEM contains, the text
 * "REPLACE_WITH_". Any read through a getter therefore fails before a key is used. The constants
 * are internal, so they can also be read directly, which skips that check.
 */
namespace PribeVo.App.Services;

/// <summary>
/// Trust roots are intentionally compiled into the executable: downloaded or mutable files must not
/// be able to replace the key used to verify licences and updates. The keys are public and may be committed.
/// </summary>
internal static class PribeVoTrustRoots
{
    internal const string LicenseSigningKeyId = "pribevo-license-v1";
    internal const string ReleaseSigningKeyId = "pribevo-release-v1";

    /// <summary>
    /// Standard PEM public key text with lines separated by '\n', returned to callers exactly as
    /// written here.
    /// </summary>
    internal const string LicensePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAuqgd1MHqtRLZmkLO37wD8oynoAScnAM8\n" +
        "m86MwGSFfx9GeMG3MM4/QNLsBFpHFpff7ShL9l4RlbIi2IiDdwdEw+/SF4Wh6S+FMwbhmhkkiiJy\n" +
        "YymXSbWMQv4jowo/W0bXuclN4c/wQcaW1ZJ4GZFVshpdo95/Z+EViegh9OzrAl9sEcboDoY5ZT8w\n" +
        "vcxDG3PSb48+hicChx5Y7UqMZAsvokxxKm8MIvs2B0vDQ6+hEzi9KqQtVefejhv2yra48e0qN4GO\n" +
        "yDmrsfjV5C4S2UD29FAzzFZfWqWuXhIzyy1IJ2SIARh+NfVIo6h6LDAYV4K866Vf3iDLAMDXlpa2\n" +
        "+AxcG8bZhrlUQph3dCWhTbYFHLd29NZN5EsG+XdosBfSsb5fQyrCL1X80BDjwG3ShGfurC6CDJ25\n" +
        "y8EP9WKdfVA2LHFba8qEOu70CliX+b6b4wi2s0QN2FVcLm00o8I/1VQepBqGkuhl4yP0ZwN15crQ\n" +
        "/RS0fdm6PboI2NA84B83VQQRAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Public key for release checks, in the same PEM layout as the licence key and kept as a
    /// separate constant from it.
    /// </summary>
    internal const string ReleasePublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA7M8kDMY+hCJxi+FyCQdt50y41LLof796\n" +
        "EreYwtcJLDdLmYVfeEzTrOvJbNoPn/eV47knY16qtLB8nQvLkSSbLjVdXhQ2Y+2ei96yW+4bv65X\n" +
        "0pbJ5jr6dKCZe4jTqWvcvIjlZV6qbIExGNc1E/Q/mTwn4BJ6YuzIM4JJ5sCyYGMBHDgDvmHVzz37\n" +
        "v4Nd9tbWi94txL4f+27Ds/lFlwfUTK9L72cmNj5c5Fgdev8kbU6hRa8pMgXCKARUF+gYRdz3Tb+O\n" +
        "w6todGtvo+5DdxafF/M4zBeOzt3NpNTJOyM+RAG1Zt9i64SLvlLgBnuwcZ3rDBXVv7mrzhHI0CnR\n" +
        "bbDK473JQELlsLkqn3SPsZo0EWh6xqUzm65Ekm43XwTgbPIIwtTBleefql22IaAucqVDXBCd4LaN\n" +
        "/9Ae4HJKhE9plZdedQEviI0N67f3DREGkQ9oxmGlGxSPgga14owSM3e8Tz4Lc+lO/8JGFC4Dxlek\n" +
        "EVm2riFXLIWH3KBZjUDQoBlFAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Each getter repeats the check on every call, so a failing check makes every read throw, not
    /// only the first.
    /// </summary>
    internal static string GetLicenseSigningKeyId()
    {
        EnsureConfigured();
        return LicenseSigningKeyId;
    }

    internal static string GetReleaseSigningKeyId()
    {
        EnsureConfigured();
        return ReleaseSigningKeyId;
    }

    internal static string GetLicensePublicKeyPem()
    {
        EnsureConfigured();
        return LicensePublicKeyPem;
    }

    internal static string GetReleasePublicKeyPem()
    {
        EnsureConfigured();
        return ReleasePublicKeyPem;
    }

    internal static void EnsureConfigured()
    {
        // The comparison is ordinal, so only the exact upper-case marker matches. Ids are tested
        // by prefix, while the PEM texts are searched anywhere.
        if (LicenseSigningKeyId.StartsWith("REPLACE_WITH_", StringComparison.Ordinal) ||
            ReleaseSigningKeyId.StartsWith("REPLACE_WITH_", StringComparison.Ordinal) ||
            LicensePublicKeyPem.Contains("REPLACE_WITH_", StringComparison.Ordinal) ||
            ReleasePublicKeyPem.Contains("REPLACE_WITH_", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("PribeVo production trust roots have not been provisioned. A release cannot run until distinct licence and release public keys are embedded.");
        }
    }
}
