/*
 * Shows the device's licence status on a subscription screen and lets the user re-check it online,
 * enter an activation code, open the payment page or send their device identifier by message. On
 * each appearance the page first paints the locally known status, then runs a quiet online check
 * and repaints from the status read after it. Network calls are wrapped by Occupe, which sets
 * _occupe, shows the spinner and disables the activate and verify buttons until the call returns.
 * Afficher turns one status into badge, colour, title and detail text, and Message drives a single
 * coloured feedback line.
 */
using BeltaZo.Services;

namespace BeltaZo.Views;

public partial class AbonnementPage : ContentPage
{
    static readonly Color Vert = Color.FromArgb("#10B981");
    static readonly Color Orange = Color.FromArgb("#F59E0B");
    static readonly Color Rouge = Color.FromArgb("#EF4444");
    static readonly Color Bleu = Color.FromArgb("#3B82F6");
    static readonly Color Gris = Color.FromArgb("#2E3A47");

    /// <summary>
    /// True while a verify or activate call is in flight; VerifierAsync returns at once when it is
    /// set, so an appearance and a tap on « Vérifier » cannot start two checks together.
    /// </summary>
    bool _occupe;

    public AbonnementPage()
    {
        InitializeComponent();
        LblAppareilId.Text = IdentifiantAppareil.Obtenir();
        LblTarif.Text = $"Abonnement : {LicenceConfig.TexteTarif}. " +
                        "Payez, puis envoyez-nous votre identifiant : vous recevez votre code par WhatsApp.";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Painting the stored status first keeps the screen filled while the online check below is
        // still waiting on the network.
        Afficher(LicenceService.StatutActuel());
        await VerifierAsync(silencieux: true);
    }

    /// <summary>
    /// Any state not matched in the switch falls to the grey « NON ACTIVÉE » branch, so a new
    /// EtatLicence value shows as not activated until it gets its own case.
    /// </summary>
    void Afficher(StatutLicence s)
    {
        (string badge, Color couleur, string titre, string detail) = s.Etat switch
        {
            EtatLicence.Active => ("ACTIVE", Vert, $"Formule {s.NomFormule}",
                $"Valable jusqu'au {s.DateExpiration:dd/MM/yyyy} ({s.JoursRestants} jour(s) restant(s))."),
            EtatLicence.Essai => ("ESSAI GRATUIT", Orange, "Période d'essai",
                $"Il vous reste {s.JoursRestants} jour(s) d'essai, avec toutes les fonctions débloquées. " +
                "Activez un code pour continuer ensuite."),
            EtatLicence.Expiree => ("EXPIRÉE", Rouge, "Abonnement expiré",
                $"Votre abonnement a pris fin le {s.DateExpiration:dd/MM/yyyy}. Renouvelez pour continuer."),
            EtatLicence.Bloquee => ("SUSPENDUE", Rouge, "Licence suspendue",
                "Contactez Digit'TI pour régulariser votre abonnement."),
            EtatLicence.ConnexionRequise => ("CONNEXION REQUISE", Bleu, "Connectez-vous à internet",
                "L'appli fonctionne 7 jours sans internet. " +
                "Connectez la tablette (wifi ou partage de connexion), puis appuyez sur « Vérifier »."),
            EtatLicence.HorlogeModifiee => ("DATE INCORRECTE", Orange, "Date de l'appareil incorrecte",
                "Activez « Date et heure automatiques » dans les paramètres, puis appuyez sur « Vérifier »."),
            _ => ("NON ACTIVÉE", Gris, "Bienvenue !",
                "Connectez l'appareil à internet pour démarrer l'essai gratuit, ou saisissez votre code d'activation."),
        };

        // The reminder is added only while authorised and once the days left before a required
        // connection drop to LicenceConfig.JoursAlerte or fewer; with a threshold of 3 and 2 days
        // left, the detail gains « sous 2 jour(s) ».
        if (s.Autorise && s.JoursAvantConnexion <= LicenceConfig.JoursAlerte)
        {
            detail += $"\nPensez à vous connecter à internet sous {s.JoursAvantConnexion} jour(s).";
        }

        // The server's message is appended only when access is refused, so an authorised user
        // never sees it here.
        if (!string.IsNullOrWhiteSpace(s.MessageServeur) && !s.Autorise)
        {
            detail += "\n" + s.MessageServeur;
        }

        LblBadge.Text = badge;
        BadgeEtat.BackgroundColor = couleur;
        LblTitreEtat.Text = titre;
        LblDetail.Text = detail;

        LblEtablissement.Text = s.Etablissement;
        LblEtablissement.IsVisible = !string.IsNullOrWhiteSpace(s.Etablissement);

        // The button into the app shows only when access is granted and the current main page is
        // not a Shell.
        BtnAcceder.IsVisible = s.Autorise && Application.Current?.MainPage is not Shell;
    }

    void Message(string texte, bool succes)
    {
        LblMessage.Text = texte;
        LblMessage.TextColor = succes ? Vert : Rouge;
        LblMessage.IsVisible = !string.IsNullOrEmpty(texte);
    }

    void Occupe(bool occupe)
    {
        _occupe = occupe;
        Indicateur.IsVisible = occupe;
        Indicateur.IsRunning = occupe;
        BtnActiver.IsEnabled = !occupe;
        BtnVerifier.IsEnabled = !occupe;
    }

    async Task VerifierAsync(bool silencieux)
    {
        if (_occupe)
        {
            return;
        }

        Occupe(true);
        (bool ok, string message) = await LicenceService.VerifierEnLigneAsync();
        Occupe(false);

        // Status is read back from the service after the call instead of relying on its return
        // value, so the screen reflects whatever was stored.
        StatutLicence s = LicenceService.StatutActuel();
        Afficher(s);

        // A user-started check always shows the result; a quiet check shows only a failure on an
        // unauthorised licence and otherwise clears the line, so a failed background check on a
        // working licence stays hidden.
        if (!silencieux)
        {
            Message(message, ok);
        }
        else if (!ok && !s.Autorise)
        {
            Message(message, false);
        }
        else
        {
            Message(string.Empty, true);
        }
    }

    async void BtnVerifier_Clicked(object sender, EventArgs e)
    {
        await VerifierAsync(silencieux: false);
    }

    async void BtnActiver_Clicked(object sender, EventArgs e)
    {
        // Null text becomes empty, so anything shorter than six characters after trimming is
        // refused before the service is called.
        string code = (TxtCode.Text?.Trim() ?? string.Empty);
        if (code.Length < 6)
        {
            Message("Saisissez le code d'activation reçu.", false);
            return;
        }

        Occupe(true);
        (bool ok, string message) = await LicenceService.ActiverAsync(code);
        Occupe(false);
        Message(message, ok);

        // The expiry date in the thank-you alert comes from this freshly read status, not from the
        // activation call's reply.
        StatutLicence s = LicenceService.StatutActuel();
        Afficher(s);

        if (ok)
        {
            TxtCode.Text = string.Empty;
            await DisplayAlert("Merci !", $"Votre licence est active jusqu'au {s.DateExpiration:dd/MM/yyyy}.", "OK");
        }
    }

    void BtnAcceder_Clicked(object sender, EventArgs e)
    {
        App.OuvrirApplication();
    }

    async void BtnCopierId_Clicked(object sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(LblAppareilId.Text);
        Message("Identifiant copié.", true);
    }

    async void BtnPayer_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Any exception, including a malformed LienPaiement making the Uri constructor throw,
            // ends in an alert rather than escaping this async void handler.
            await Browser.Default.OpenAsync(new Uri(LicenceConfig.LienPaiement), BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception)
        {
            await DisplayAlert("Erreur", "Impossible d'ouvrir la page de paiement.", "OK");
        }
    }

    async void BtnWhatsApp_Clicked(object sender, EventArgs e)
    {
        try
        {
            string texte = "Bonjour Digit'TI, je souhaite un code d'activation pour Digit'TI Maquis.\n" +
                           "Identifiant de mon appareil : " + LblAppareilId.Text;
            // The message is escaped with Uri.EscapeDataString so its newline, spaces and
            // apostrophe survive in the query string; External launch mode opens it outside the
            // app.
            string url = $"https://wa.me/{LicenceConfig.WhatsAppSupport}?text=" + Uri.EscapeDataString(texte);
            await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.External);
        }
        catch (Exception)
        {
            await DisplayAlert("Erreur", "Impossible d'ouvrir WhatsApp.", "OK");
        }
    }
}
