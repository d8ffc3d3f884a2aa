/*
 * Desktop navigation shell that mirrors the licence state. It hides flyout entries the licence
 * does not cover, shows the establishment identity, plan badge and expiry text, and warns when an
 * online check is due. The state is read at construction and again after every navigation, and a
 * navigation that finds the licence unauthorized hands off to App.VerrouillerApplication.
 */
namespace BeltaZo;

public partial class AppShellDesktop : Microsoft.Maui.Controls.Shell {
    public AppShellDesktop()
    {
        InitializeComponent();
        AfficherLicence(Services.LicenceService.StatutActuel());
    }

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        if (Microsoft.Maui.Devices.DeviceInfo.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Phone &&
            CurrentPage is not null)
        {
            // On tablets and desktops the bar shows only on pushed pages: a stack count of 1 (a
            // root page) hides it, and 2 or more shows it.
            Shell.SetNavBarIsVisible(CurrentPage, Navigation.NavigationStack.Count > 1);
        }

        var statut = Services.LicenceService.StatutActuel();

        AfficherLicence(statut);

        if (!statut.Autorise)
        {
            // Dispatched rather than called directly, so MainPage is swapped after this navigation
            // callback returns.
            _ = Dispatcher.Dispatch(App.VerrouillerApplication);
        }
    }

    /// <summary>Repeint logo et nom de l'etablissement.</summary>
    public void RafraichirEtablissement()
    {
        AfficherEtablissement(Services.LicenceService.StatutActuel());
    }

    /// <summary>
    /// Identite de l'etablissement : le nom saisi, son logo (ou une
    /// vignette portant son initiale), et a defaut le nom remonte par
    /// la licence.
    /// </summary>
    private void AfficherEtablissement(Services.StatutLicence statut)
    {
        var infos = Services.EtablissementService.Lire();
        // A name entered by the user takes priority; otherwise the name carried by the licence
        // status is used.
        var nom = infos.EstRenseigne ? infos.Nom : statut.Etablissement;

        BlocEtablissement.IsVisible = !string.IsNullOrWhiteSpace(nom);
        if (!BlocEtablissement.IsVisible)
        {
            return;
        }

        LblEtablissement.Text = nom;
        // The blank check above guarantees at least one character after Trim; " belta" gives "B".
        LblInitialeEtab.Text = nom.Trim()[..1].ToUpperInvariant();

        var logo = infos.CheminLogo;
        ImgLogoEtab.Source = logo is not null ? ImageSource.FromFile(logo) : null;
        // A null path clears the source and hides the image.
        ImgLogoEtab.IsVisible = logo is not null;
    }

    /// <summary>
    /// Affiche la formule active (et non un simple statut « actif ») dans un
    /// badge colore.
    /// </summary>
    private void AfficherFormule(Services.StatutLicence statut)
    {
        BadgeFormule.IsVisible = statut.Autorise;
        if (!statut.Autorise)
        {
            return;
        }

        if (statut.Etat == Services.EtatLicence.Essai)
        {
            LblFormule.Text = "ESSAI";
            BadgeFormule.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#F59E0B");
            return;
        }

        // The label shows the display name, but the colour comes from the Formule code, and any
        // code other than bar or pro gets the neutral colour.
        LblFormule.Text = statut.NomFormule.ToUpperInvariant();
        BadgeFormule.BackgroundColor = statut.Formule switch
        {
            "bar" => Microsoft.Maui.Graphics.Color.FromArgb("#7C3AED"),
            "pro" => Microsoft.Maui.Graphics.Color.FromArgb("#2563EB"),
            _ => Microsoft.Maui.Graphics.Color.FromArgb("#475569"),
        };
    }

    private void AfficherLicence(Services.StatutLicence statut)
    {
        // Les modules non couverts par la licence sont masques du menu.
        Shell.SetFlyoutItemIsVisible(MenuSuivi, statut.PeutSuivreADistance);
        // MenuCaisse, MenuVentes, MenuCredits and MenuEquipe all follow the single
        // PeutUtiliserCaisse permission.
        Shell.SetFlyoutItemIsVisible(MenuCaisse, statut.PeutUtiliserCaisse);
        Shell.SetFlyoutItemIsVisible(MenuVentes, statut.PeutUtiliserCaisse);
        Shell.SetFlyoutItemIsVisible(MenuCredits, statut.PeutUtiliserCaisse);
        Shell.SetFlyoutItemIsVisible(MenuEquipe, statut.PeutUtiliserCaisse);

        AfficherEtablissement(statut);
        AfficherFormule(statut);

        LblLicence.Text = statut.Etat switch
        {
            Services.EtatLicence.Essai => $"● Essai gratuit : {statut.JoursRestants} jour(s)",
            Services.EtatLicence.Active => $"● Formule {statut.NomFormule} · jusqu'au {statut.DateExpiration:dd/MM/yyyy}",
            _ => "● Licence inactive",
        };
        // An active licence within LicenceConfig.JoursAlerte days of expiry takes the trial
        // colour. The comparison is inclusive, so exactly JoursAlerte remaining days already
        // warns.
        LblLicence.TextColor = statut.Etat switch
        {
            Services.EtatLicence.Essai => Microsoft.Maui.Graphics.Color.FromArgb("#F59E0B"),
            Services.EtatLicence.Active when statut.JoursRestants <= Services.LicenceConfig.JoursAlerte => Microsoft.Maui.Graphics.Color.FromArgb("#F59E0B"),
            Services.EtatLicence.Active => Microsoft.Maui.Graphics.Color.FromArgb("#10B981"),
            _ => Microsoft.Maui.Graphics.Color.FromArgb("#DC2626"),
        };

        // The message text is set every time, but it shows only for an authorized licence whose
        // days left before the required connection are at most JoursAlerte.
        var alerter = statut.Autorise && statut.JoursAvantConnexion <= Services.LicenceConfig.JoursAlerte;
        LblAlerteConnexion.IsVisible = alerter;
        LblAlerteConnexion.Text = $"Connectez-vous à internet sous {statut.JoursAvantConnexion} jour(s)";
    }
}
