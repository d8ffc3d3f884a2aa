using BeltaZo.Services;

namespace BeltaZo.Views;

/// <summary>
/// Suivi à distance du patron. La tablette envoie au serveur Digit'TI un
/// instantané des chiffres du maquis que le patron consulte depuis son
/// téléphone via un lien privé.
///
/// Le moteur d'envoi tourne en arrière-plan (voir SyncService) : cette page ne
/// sert qu'à activer, afficher l'état et déconnecter.
/// </summary>
public partial class SuiviPage : ContentPage
{
    private static readonly Color Vert = Color.FromArgb("#047857");
    private static readonly Color VertClair = Color.FromArgb("#ECFDF5");
    private static readonly Color Orange = Color.FromArgb("#D97706");
    private static readonly Color OrangeClair = Color.FromArgb("#FFFBEB");
    private static readonly Color Gris = Color.FromArgb("#637381");
    private static readonly Color GrisClair = Color.FromArgb("#F4F6F8");
    private static readonly Color Rouge = Color.FromArgb("#DC2626");

    public SuiviPage()
    {
        InitializeComponent();
        // Adresse affichée sans le https:// pour rester lisible.
        SpanAdresse.Text = SyncService.AdressePatron.Replace("https://", "");
    }

    /// <inheritdoc />
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // async void: an exception thrown by the refresh is not observed by any caller, so
        // RafraichirAsync must not be relied on to report errors here.
        await RafraichirAsync();
    }

    // ------------------------------------------------------------------
    // État

    private async Task RafraichirAsync()
    {
        AfficherDernierEnvoi();

        StatutSuivi? statut = await SyncService.StatutAsync();
        if (statut == null)
        {
            // Le serveur ne répond pas forcément : le suivi N'EST PAS coupé.
            // On dit les choses posément plutôt que d'annoncer une panne.
            Badge("HORS LIGNE", Gris, GrisClair);
            // A null status means no answer, not a disabled service, so the last sync message is
            // preferred over the generic hint.
            LblEtatSuivi.Text = string.IsNullOrEmpty(SyncService.DernierMessage)
                ? "État indisponible : connectez la tablette à internet."
                : SyncService.DernierMessage;
            LblTelephones.Text = "—";
            return;
        }

        LblTelephones.Text = statut.Telephones.ToString();

        if (!statut.Autorise)
        {
            Badge("NON ACTIVÉ", Orange, OrangeClair);
            // Raison is followed directly by this sentence, so it is expected to end with its own
            // punctuation.
            LblEtatSuivi.Text = statut.Raison + " Contactez Digit'TI pour activer la formule Pro.";
            return;
        }

        // Autorisé : le suivi est INCLUS pendant l'essai et avec la licence.
        // On le dit pour que le patron ne se demande pas s'il paie un plus.
        bool enEssai = LicenceService.StatutActuel().Etat == EtatLicence.Essai;
        Badge(enEssai ? "INCLUS (ESSAI)" : "ACTIF", Vert, VertClair);
        LblEtatSuivi.Text = enEssai
            ? "Pendant l'essai, le suivi à distance est inclus pour le découvrir."
            : "Les chiffres du maquis sont envoyés automatiquement au patron.";
    }

    private void Badge(string texte, Color couleur, Color fond)
    {
        LblBadgeSuivi.Text = texte;
        LblBadgeSuivi.TextColor = couleur;
        BadgeSuivi.BackgroundColor = fond;
    }

    private void AfficherDernierEnvoi()
    {
        DateTime? dernier = SyncService.DernierEnvoi;
        if (dernier == null)
        {
            LblDernierEnvoi.Text = "Jamais";
            return;
        }

        // DernierEnvoi is compared with UtcNow, so it must be stored in UTC; e.g. 90 minutes gives
        // "Il y a 1 h" because the hours are truncated, and from 24 hours on the local date and
        // time are shown instead.
        TimeSpan ecart = DateTime.UtcNow - dernier.Value;
        LblDernierEnvoi.Text = ecart.TotalMinutes < 1
            ? "À l'instant"
            : ecart.TotalMinutes < 60
                ? $"Il y a {(int)ecart.TotalMinutes} min"
                : ecart.TotalHours < 24
                    ? $"Il y a {(int)ecart.TotalHours} h"
                    : dernier.Value.ToLocalTime().ToString("dd/MM HH:mm");
    }

    // ------------------------------------------------------------------
    // Actions

    private void Message(string texte, bool succes)
    {
        LblMessage.Text = texte;
        LblMessage.TextColor = succes ? Vert : Rouge;
        // An empty text hides the label, which is how a successful code request clears an earlier
        // error.
        LblMessage.IsVisible = !string.IsNullOrEmpty(texte);
    }

    /// <summary>
    /// Envoi manuel pour montrer tout de suite que ça fonctionne à la
    /// démonstration. Le bouton sert au patron qui veut voir ses chiffres
    /// sans attendre.
    /// </summary>
    private async void BtnEnvoyer_Clicked(object? sender, EventArgs e)
    {
        // The button stays disabled during the send so a second tap cannot start a parallel forced
        // sync; it is re-enabled before the message is shown.
        BtnEnvoyer.IsEnabled = false;
        Indicateur.IsVisible = Indicateur.IsRunning = true;

        // Without a secret the send would be refused, so an online licence check runs first to
        // obtain one; its result is not inspected and the sync reports any remaining failure.
        if (!SyncService.PossedeSecret)
        {
            await LicenceService.VerifierEnLigneAsync();
        }

        (bool ok, string message) = await SyncService.SynchroniserAsync(forcer: true);

        Indicateur.IsVisible = Indicateur.IsRunning = false;
        BtnEnvoyer.IsEnabled = true;

        Message(message, ok);
        await RafraichirAsync();
    }

    /// <summary>
    /// Le code s'affiche sur la tablette pour le patron, pour le salarié,
    /// pour le comptable. Il règle tout — pas de mail d'invitation.
    /// </summary>
    private async void BtnCode_Clicked(object? sender, EventArgs e)
    {
        BtnCode.IsEnabled = false;

        if (!SyncService.PossedeSecret)
        {
            // Sans secret, la demande sera refusée : on en crée un d'abord.
            await LicenceService.VerifierEnLigneAsync();
        }

        (string? code, string message) = await SyncService.DemanderCodePatronAsync();

        BtnCode.IsEnabled = true;

        if (code == null)
        {
            CadreCode.IsVisible = false;
            Message(message, false);
            return;
        }

        // 123456 → « 123 456 » : plus facile à lire et à retenir à voix haute.
        LblCode.Text = code.Length == 6 ? $"{code[..3]} {code[3..]}" : code;
        CadreCode.IsVisible = true;
        Message(string.Empty, true);

        // On pousse les chiffres immédiatement plutôt que d'attendre
        // la prochaine vérification, pour que « c'est branché » soit certain.
        _ = SyncService.SynchroniserAsync(forcer: true);
    }

    /// <summary>
    /// Partage du lien de l'espace patron via le partage système de
    /// l'appareil (sms, mail, WhatsApp).
    /// </summary>
    private async void BtnPartager_Clicked(object? sender, EventArgs e)
    {
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Espace patron Digit'TI",
                Text = $"Suivez votre maquis depuis votre téléphone : {SyncService.AdressePatron}\n" +
                       "Ouvrez le lien, puis saisissez le code affiché sur la tablette (menu Suivi à distance).",
            });
        }
        catch (Exception)
        {
            Message("Partage impossible sur cet appareil.", false);
        }
    }

    private async void BtnDeconnecter_Clicked(object? sender, EventArgs e)
    {
        bool confirme = await DisplayAlert(
            "Déconnecter les téléphones",
            "Tous les téléphones reliés à ce maquis ne pourront plus voir les chiffres. Continuer ?",
            "Déconnecter",
            "Annuler");
        if (!confirme)
        {
            return;
        }

        (bool ok, string message) = await SyncService.DeconnecterTelephonesAsync();
        // The page is refreshed even after a failure so the phone count reflects the server's
        // current state.
        Message(message, ok);
        await RafraichirAsync();
    }
}
