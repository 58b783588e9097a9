/*
 * Declares shared types: a tunnel status enum, a refresh interface for screens, and license
 * constants holding a trial length and a PEM public key.
 */
namespace Calvonix.Desktop.Services;

public enum TunnelStatus
{
    NotStarted,
    Starting,
    Ready,
    Failed
}

public interface IRefreshable
{
    /// <summary>
    /// Required; OnDisappear has an empty default body, so implementers may skip it.
    /// </summary>
    void OnAppear();

    /// <summary>Called when the screen is left, so it can stop its timers.</summary>
    void OnDisappear() { }
}

public static class LicenseConstants
{
    public const int TrialDays = 30;

    /// <summary>
    /// Each line but the footer ends in \n, keeping the PEM line layout.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAytMDheLu7A1p6ZNj+KU5\n" +
        "6GsfSdgmuHlqZwZqvsrdl8zGNZmCQnR0CY6Mb4rDf9LwPhM1g7TPCxUJGNNJqNij\n" +
        "ZKhqjrgXR25AIO1OPAn/OZGrE2nelJs1Az1APPTxZd/UuRQeR6wAw0ZSdCrwajBU\n" +
        "vFS4ChEBAdsMGxLNaImn4USD07DXdJhnylLaQnjDygtyt4Kxx8u/nWJTjFMBNem7\n" +
        "vctMtB/lW7Z01N9vacbgK2iCveHsKSwfXM8dpP5aShZa/OMzBE3LurrWseQg25SP\n" +
        "CJSItsCgr5D68zBHvPtmp2y9FRRrro4WNG23GM1M7HFQIOGbB32QwJMXG4umvSrq\n" +
        "yQIDAQAB\n" +
        "-----END PUBLIC KEY-----";
}
