using OtpNet;

namespace ObmeNo.Security.TFA;

// TOTP secrets for authenticator apps
public static class SetupTFA
{
    public static string Init()
    {
        return Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
    }

    public static bool Verify(string secret, string code)
    {
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        return totp.VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);
    }
}
