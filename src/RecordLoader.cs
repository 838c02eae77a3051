/*
 * Copies the public half of the signing key, its modulus and exponent, into the settings.
 */
using System.Security.Cryptography;

internal static class RecordLoader
{
    internal static void LoadPublicKey(ExportSettings settings)
    {
        RSAParameters parameters = settings.SigningProvider.ExportParameters(false);
        settings.Modulus = parameters.Modulus!;
        settings.Exponent = parameters.Exponent!;
    }
}
