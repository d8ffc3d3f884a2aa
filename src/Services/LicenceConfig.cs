/*
 * Holds the licensing constants: the server address, the public key that checks licence
 * signatures, the offline and warning periods, and the pricing and contact text shown to users.
 */
namespace BeltaZo.Services;
public static class LicenceConfig
{
    public const string ServeurUrl = "https://licences.editeur.example";
    public const string ClePublique =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2I4Hl3Bs5p623+6UP/4RlDkD/9oEA7kIh2lga5RoIi7N98z+rYJj6eGaCLXAeSphZJ0AzFWDkwY34J0ioppolg==";
    public const string NomApplication = "BeltaZo";
    public const int JoursHorsLigne = 7;
    public const int JoursAlerte = 3;
    public const int HeuresEntreVerifications = 6;
    public const string TexteTarif = "à partir de 5 000 FCFA / mois (Basique, Pro ou Bar)";
    public const string LienPaiement = "https://editeur.example/#formules";
    public const string WhatsAppSupport = "2250100000000";
    /// <summary>
    /// False while ClePublique still begins with the marker checked here; in that case
    /// LicenceService refuses both online calls and token decoding.
    /// </summary>
    public static bool EstConfiguree => !ClePublique.StartsWith("COLLE_ICI");
}
