using System.Security.Cryptography;

internal static class RecordLoader
{
    internal static void won(ExportSettings settings)
    {
        RSAParameters parameters = settings.SigningProvider.ExportParameters(false);
        settings.Secret = parameters.Modulus!;
        settings.Token = parameters.Exponent!;
    }
}
