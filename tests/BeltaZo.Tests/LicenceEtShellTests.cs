/*
 * Checks what the app does with no valid licence: the subscription screen, the rules that reject
 * stored tokens and space out server checks, the desktop shell's hidden modules, and the licence
 * and sync timers started at launch. Network actions are observed through Plateforme, which
 * records opened links, clipboard text and created timers. Preference keys written during a test
 * are removed in finally.
 */
using System.Text.Json;
using BeltaZo.Hote;
using BeltaZo.Services;
using BeltaZo.Views;

using static BeltaZo.Tests.Appli;

namespace BeltaZo.Tests;

/// <summary>Subscription screen, licence rules, desktop shell and the background timers (jobs 2, 3, 4, 17).</summary>
public class LicenceEtShellTests
{
    /// <summary>
    /// Message expected whenever the licence server is unreachable, which is the case for the
    /// hosted app here.
    /// </summary>
    private const string PasDInternet = "Pas de connexion internet. Connectez la tablette puis réessayez.";
    /// <summary>
    /// Preferences key holding the licence token; set and removed by name below.
    /// </summary>
    private const string PrefJeton = "DTI_Licence_Jeton_v2";

    [Fact]
    public void LEcranDAbonnementSansLicenceNiInternet()
    {
        var page = Appli.Afficher(new AbonnementPage());
        string id = IdentifiantAppareil.Obtenir();
        var message = Appli.Element<Label>(page, "LblMessage");

        var textes = Demarrage.Textes(page).ToList();
        Assert.Contains("NON ACTIVÉE", textes);
        Assert.Contains(id, textes);
        Assert.Contains(PasDInternet, textes);           // after the silent check
        Assert.DoesNotContain("[Ouvrir l'application]", textes);
        // The next start reads the preferences file again and finds the same id there.
        Assert.Equal(id, new PreferencesFichier(Path.Combine(Appli.Dossier, "preferences.json")).Get("DTI_AppareilId_v2", ""));

        Bouton(page, "Copier").SendClicked();
        // The copy button puts the device id on the platform clipboard.
        Assert.Equal(id, Plateforme.PressePapiers.GetTextAsync().Result);
        Assert.Equal("Identifiant copié.", message.Text);

        Appli.Element<Button>(page, "BtnVerifier").SendClicked();
        Assert.Equal(PasDInternet, message.Text);

        var code = Appli.Element<Entry>(page, "TxtCode");
        var activer = Appli.Element<Button>(page, "BtnActiver");
        // A padded numeric code is refused before any server call with the prompt to enter the
        // received code, while the next code gets as far as the connection check.
        code.Text = " 12345 ";
        activer.SendClicked();
        Assert.Equal("Saisissez le code d'activation reçu.", message.Text);
        code.Text = "BZ-2026-XYZ";
        activer.SendClicked();
        Assert.Equal(PasDInternet, message.Text);
        // The failed activation stores no token, and the licence stays NonActivee.
        Assert.False(Preferences.Default.ContainsKey(PrefJeton));
        Assert.Equal(EtatLicence.NonActivee, LicenceService.StatutActuel().Etat);

        Bouton(page, "Payer l'abonnement").SendClicked();
        // Ouverts records opened URIs in order; [^1] is the latest.
        Assert.Equal(LicenceConfig.LienPaiement, Plateforme.Navigateur.Ouverts[^1].ToString());
        Bouton(page, "Demander le code par WhatsApp").SendClicked();
        var whatsApp = Plateforme.Navigateur.Ouverts[^1];
        Assert.Equal("wa.me", whatsApp.Host);
        // The query is unescaped before matching, as the id travels URL-encoded.
        Assert.Contains("Identifiant de mon appareil : " + id, Uri.UnescapeDataString(whatsApp.Query));
        Assert.False(Appli.Element<Button>(page, "BtnAcceder").IsVisible);
    }

    [Fact]
    public void UnJetonForgeNeDonneAucuneLicenceEtLaVerificationRevientApresSixHeures()
    {
        // Builds a JSON token whose Base64 payload claims an active licence with a distant expiry
        // and current server time, alongside a signature of fixed bytes.
        string Jeton(string appareil) => JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
            {
                appareilId = appareil, statut = "actif", formule = "bar",
                dateExpiration = "2099-12-31", heureServeurUtc = DateTime.UtcNow
            })),
            signature = Convert.ToBase64String(new byte[64]),
        });
        try
        {
            Assert.True(LicenceService.VerificationConseillee());     // never checked yet
            // One token names this device, the other a different id; neither may grant any
            // permission.
            foreach (var jeton in new[] { Jeton(IdentifiantAppareil.Obtenir()), Jeton("DTI-0000-0000-0000") })
            {
                Preferences.Default.Set(PrefJeton, jeton);
                var statut = LicenceService.StatutActuel();
                Assert.Equal(EtatLicence.NonActivee, statut.Etat);
                Assert.False(statut.Autorise || statut.PeutUtiliserCaisse || statut.PeutSuivreADistance);
            }

            // The last check is stored as UTC ticks: one hour ago means no check is advised, six
            // hours ago means one is.
            Preferences.Default.Set("DTI_Licence_DerniereVerif_v2", DateTime.UtcNow.AddHours(-1).Ticks);
            Assert.False(LicenceService.VerificationConseillee());
            Preferences.Default.Set("DTI_Licence_DerniereVerif_v2", DateTime.UtcNow.AddHours(-6).Ticks);
            Assert.True(LicenceService.VerificationConseillee());
        }
        finally
        {
            // Both keys are removed so other tests start with no token and no last-check time.
            Preferences.Default.Remove(PrefJeton);
            Preferences.Default.Remove("DTI_Licence_DerniereVerif_v2");
        }
    }

    [Fact]
    public void LeShellSansLicenceCacheLesModulesMontreLEtablissementEtSeVerrouille()
    {
        var shell = Appli.Afficher(new AppShellDesktop());
        Assert.Equal("● Licence inactive", Appli.Element<Label>(shell, "LblLicence").Text);
        Assert.False(Appli.Element<Border>(shell, "BadgeFormule").IsVisible);
        // The five paid modules stay hidden from the flyout without a licence, while Produits
        // stays visible.
        foreach (var menu in new[] { "MenuCaisse", "MenuVentes", "MenuCredits", "MenuEquipe", "MenuSuivi" })
            Assert.False(Shell.GetFlyoutItemIsVisible(Appli.Element<FlyoutItem>(shell, menu)), menu);
        Assert.True(Shell.GetFlyoutItemIsVisible(shell.Items.Single(i => i.Title == "Produits")));

        // The venue is named in Paramètres while the shell is shown.
        var parametres = new ParametresPage();
        // The name is trimmed before display, and its first letter, upper-cased, becomes the
        // initial.
        Appli.Element<Entry>(parametres, "TxtNom").Text = "  maquis Étoile ";
        Bouton(parametres, "Enregistrer").SendClicked();
        Assert.True(Appli.Element<HorizontalStackLayout>(shell, "BlocEtablissement").IsVisible);
        Assert.Equal("maquis Étoile", Appli.Element<Label>(shell, "LblEtablissement").Text);
        Assert.Equal("M", Appli.Element<Label>(shell, "LblInitialeEtab").Text);

        // Any navigation checks the licence again, and puts the subscription screen back.
        shell.Navigation.PushAsync(new ContentPage());
        // The licence check replaces the window's page, not just the navigation stack.
        Assert.IsType<AbonnementPage>(Appli.Fenetre.Page);
    }

    [Fact]
    public void LeDemarrageLanceLesDeuxMinuteriesQuiVerrouillentEtNEnvoientRienSansLicence()
    {
        Minuterie Minuterie(int minutes)
        {
            // The shared timer list is read under its own lock.
            lock (Plateforme.Repartiteur.Minuteries)
                return Assert.Single(Plateforme.Repartiteur.Minuteries, m => m.Interval == TimeSpan.FromMinutes(minutes));
        }
        // Launch created one 30-minute licence timer and one 2-minute sync timer, found by
        // interval.
        Minuterie licence = Minuterie(30), synchro = Minuterie(2);
        Assert.True(licence.IsRunning && synchro.IsRunning);

        // Firing the sync timer without a licence sends nothing and leaves the timer running.
        synchro.Declencher();
        Assert.True(synchro.IsRunning);
        Assert.Null(SyncService.DernierEnvoi);

        Appli.Afficher(new ContentPage());
        licence.Declencher();
        // The licence check completes asynchronously, so the test waits until the subscription
        // screen replaces the page.
        Appli.Attendre(() => Appli.Fenetre.Page is AbonnementPage);
        Assert.True(licence.IsRunning);
    }
}
