/*
 * Keeps a server-signed licence token in preferences and works out the licence state from it
 * offline. AppelerServeurAsync posts the device identifier, plus a code when activating, checks
 * the ECDSA signature and device of the returned token, and then stores the token and the check
 * time. StatutActuel verifies the stored token again on every call and combines its expiry, status
 * and server time with the clock to choose an EtatLicence. A last-seen clock reading is kept so
 * that moving the clock back more than 30 minutes is reported instead of stretching the licence.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace BeltaZo.Services;
public sealed class StatutLicence
{
    public EtatLicence Etat { get; init; }
    /// <summary>
    /// Only the trial and active states allow use, and the plan-based flags below also require
    /// this.
    /// </summary>
    public bool Autorise => Etat == EtatLicence.Essai || Etat == EtatLicence.Active;
    public DateTime? DateExpiration { get; init; }
    public int JoursRestants { get; init; }
    public int JoursAvantConnexion { get; init; }
    public string Etablissement { get; init; } = string.Empty;
    public string Formule { get; init; } = "basique";
    public string? MessageServeur { get; init; }
    public DateTime? DerniereVerification { get; init; }
    public string NomFormule => Formule switch
    {
        "pro" => "Pro", "bar" => "Bar", _ => "Basique"
    };
    public bool PeutSuivreADistance => Autorise && (Formule == "pro" || Formule == "bar");
    public bool PeutUtiliserCaisse => Autorise && Formule == "bar";
}
public static class LicenceService
{
    private const string PrefJeton = "DTI_Licence_Jeton_v2";
    private const string PrefDerniereHeure = "DTI_Licence_DerniereHeure_v2";
    private const string PrefDerniereVerif = "DTI_Licence_DerniereVerif_v2";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Payload and Signature are base64, and the signature covers the raw payload bytes, which hold
    /// ContenuLicence as JSON; SecretSynchro arrives only from the server and is cleared before the
    /// token is saved.
    /// </summary>
    private sealed class JetonLicence
    {
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        public string? SecretSynchro { get; set; }
    }
    private sealed class ContenuLicence
    {
        public string AppareilId { get; set; } = string.Empty;
        public string Statut { get; set; } = string.Empty;
        public string DateExpiration { get; set; } = string.Empty;
        public string Etablissement { get; set; } = string.Empty;
        public DateTime HeureServeurUtc { get; set; }
        public string? Message { get; set; }
        public string? Formule { get; set; }
    }
    private sealed class ReponseErreur
    {
        public string? Message { get; set; }
    }
    public static StatutLicence StatutActuel()
    {
        ContenuLicence? contenu = LireJetonEnregistre();
        DateTime? derniereVerif = LireDate(PrefDerniereVerif);
        // A token that is missing, fails verification or names another device counts as not
        // activated, so a token copied from elsewhere does not apply.
        if (contenu == null || contenu.AppareilId != IdentifiantAppareil.Obtenir())
            return new StatutLicence { Etat = EtatLicence.NonActivee };
        DateTime maintenant = DateTime.UtcNow;
        DateTime? derniereHeure = LireDate(PrefDerniereHeure);
        DateTime derniereConnue = derniereHeure ?? DateTime.MinValue;
        DateTime heureServeur = DateTime.SpecifyKind(contenu.HeureServeurUtc, DateTimeKind.Utc);
        DateTime.TryParseExact(contenu.DateExpiration, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiration);
        // The clock counts as changed when now is more than 30 minutes before the last recorded
        // reading, or more than 24 hours before the server time in the token; in that case the day
        // counts stay at zero.
        if ((derniereConnue > DateTime.MinValue && maintenant < derniereConnue.AddMinutes(-30))
            || maintenant < heureServeur.AddHours(-24))
            return new StatutLicence
            {
                Etat = EtatLicence.HorlogeModifiee,
                DateExpiration = expiration,
                Etablissement = contenu.Etablissement,
                DerniereVerification = derniereVerif
            };
        // The last known time only moves forward, and the later of it and now drives the counts
        // below, so setting the clock back by less than 30 minutes gains no time.
        if (maintenant > derniereConnue)
            Preferences.Default.Set(PrefDerniereHeure, maintenant.Ticks);
        DateTime repereTemps = maintenant > derniereConnue ? maintenant : derniereConnue;
        // Compares local calendar dates, so an expiry on the 10th and a local date of the 7th
        // leave 3 days; an unparsable expiry stays at DateTime.MinValue, which makes the count
        // hugely negative and the state Expiree.
        int joursRestants = (expiration.Date - repereTemps.ToLocalTime().Date).Days;
        DateTime limiteHorsLigne = heureServeur.AddDays(LicenceConfig.JoursHorsLigne);
        // Rounded up: with the token's server time 6.2 days back and a 7-day limit, 0.8 days
        // remain and 1 is reported.
        int joursAvantConnexion = (int)Math.Ceiling((limiteHorsLigne - repereTemps).TotalDays);
        EtatLicence etat;
        // Order matters: blocked wins over expired, expired wins over the offline limit, and only
        // after those do trial or active apply.
        if (contenu.Statut == "bloque") etat = EtatLicence.Bloquee;
        else if (contenu.Statut == "expire" || joursRestants < 0) etat = EtatLicence.Expiree;
        else if (repereTemps > limiteHorsLigne)
            etat = EtatLicence.ConnexionRequise;
        else
            etat = contenu.Statut == "essai" ? EtatLicence.Essai : EtatLicence.Active;
        return new StatutLicence
        {
            Etat = etat,
            DateExpiration = expiration,
            JoursRestants = Math.Max(joursRestants, 0),
            JoursAvantConnexion = Math.Max(joursAvantConnexion, 0),
            Etablissement = contenu.Etablissement,
            MessageServeur = contenu.Message,
            DerniereVerification = derniereVerif,
            Formule = string.IsNullOrEmpty(contenu.Formule)
                ? (contenu.Statut == "essai" ? "bar" : "basique") : contenu.Formule
        };
    }
    public static bool VerificationConseillee()
    {
        DateTime? derniere = LireDate(PrefDerniereVerif);
        return derniere == null
               || (DateTime.UtcNow - derniere.Value).TotalHours >= LicenceConfig.HeuresEntreVerifications;
    }
    public static Task<(bool Succes, string Message)> VerifierEnLigneAsync() =>
        AppelerServeurAsync("/api/licence/verifier", code: null);
    public static Task<(bool Succes, string Message)> ActiverAsync(string code) =>
        AppelerServeurAsync("/api/licence/activer", code);
    private static async Task<(bool Succes, string Message)> AppelerServeurAsync(
        string chemin, string? code)
    {
        if (!LicenceConfig.EstConfiguree)
            return (false, "Licence non configurée dans l'appli (clé publique manquante).");
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return (false, "Pas de connexion internet. Connectez la tablette puis réessayez.");
        try
        {
            string fabricant = DeviceInfo.Current.Manufacturer + " " + DeviceInfo.Current.Model;
            var charge = new
            {
                appareilId = IdentifiantAppareil.Obtenir(),
                code,
                app = LicenceConfig.NomApplication,
                versionApp = AppInfo.Current.VersionString,
                infosAppareil = fabricant.Trim()
            };
            using HttpResponseMessage reponse = await Http.PostAsJsonAsync(
                LicenceConfig.ServeurUrl + chemin, charge, Json);
            // On an error status, the server's JSON message is shown when it can be read;
            // otherwise a generic message is returned.
            if (!reponse.IsSuccessStatusCode)
            {
                ReponseErreur? erreur = null;
                try { erreur = await reponse.Content.ReadFromJsonAsync<ReponseErreur>(Json); }
                catch { }
                return (false, erreur?.Message ?? "Le serveur de licences a refusé la demande.");
            }
            JetonLicence? jeton = await reponse.Content.ReadFromJsonAsync<JetonLicence>(Json);
            ContenuLicence? contenu = jeton == null ? null : Decoder(jeton);
            // The token is stored only after its signature checks and it names this device, so an
            // invalid response leaves the previous token in place.
            if (jeton == null || contenu == null
                || contenu.AppareilId != IdentifiantAppareil.Obtenir())
                return (false, "Réponse du serveur invalide.");
            // The synchronisation secret goes to SyncService and is removed before the token is
            // serialized into preferences.
            if (!string.IsNullOrEmpty(jeton.SecretSynchro))
                SyncService.EnregistrerSecret(jeton.SecretSynchro);
            jeton.SecretSynchro = null;
            Preferences.Default.Set(PrefJeton, JsonSerializer.Serialize(jeton, Json));
            Preferences.Default.Set(PrefDerniereVerif, DateTime.UtcNow.Ticks);
            DateTime maintenant = DateTime.UtcNow;
            // The last known time is moved forward only when now is not more than 24 hours before
            // the server time, which is the same bound StatutActuel treats as a changed clock.
            if (maintenant >= contenu.HeureServeurUtc.AddHours(-24))
                Preferences.Default.Set(PrefDerniereHeure, maintenant.Ticks);
            return (true, code == null ? "Licence vérifiée." : "Code activé avec succès !");
        }
        catch (TaskCanceledException)
        {
            return (false, "Le serveur ne répond pas. Vérifiez la connexion et réessayez.");
        }
        catch (Exception)
        {
            return (false, "Impossible de joindre le serveur de licences.");
        }
    }
    private static ContenuLicence? LireJetonEnregistre()
    {
        try
        {
            string brut = Preferences.Default.Get<string>(PrefJeton, string.Empty);
            if (string.IsNullOrEmpty(brut)) return null;
            JetonLicence? jeton = JsonSerializer.Deserialize<JetonLicence>(brut, Json);
            return jeton == null ? null : Decoder(jeton);
        }
        catch { return null; }
    }
    private static ContenuLicence? Decoder(JetonLicence jeton)
    {
        if (!LicenceConfig.EstConfiguree) return null;
        try
        {
            // A base64, key import or JSON failure returns null, and so does a signature mismatch,
            // so callers treat all of these as having no licence.
            byte[] contenu = Convert.FromBase64String(jeton.Payload);
            byte[] signature = Convert.FromBase64String(jeton.Signature);
            using ECDsa cleVerif = ECDsa.Create();
            cleVerif.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(LicenceConfig.ClePublique), out _);
            if (!cleVerif.VerifyData(contenu, signature, HashAlgorithmName.SHA256))
                return null;
            return JsonSerializer.Deserialize<ContenuLicence>(contenu, Json);
        }
        catch { return null; }
    }
    private static DateTime? LireDate(string cle)
    {
        long valeur = Preferences.Default.Get<long>(cle, 0L);
        return valeur <= 0 ? null : new DateTime(valeur, DateTimeKind.Utc);
    }
}
