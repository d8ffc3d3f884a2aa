/*
 * Chooses the first screen from the licence state, then keeps rechecking the licence and retrying
 * synchronization while the app runs. The constructor prepares storage and the till, then shows
 * either the desktop shell or the subscription page. OnStart and OnResume call
 * ControlerLicenceAsync, which can only lock the app; OuvrirApplication is the way back to the
 * shell.
 */
using Mui = Microsoft.Maui.ApplicationModel;

namespace BeltaZo;
public partial class App : Microsoft.Maui.Controls.Application
{
    /// <summary>
    /// Set on the first OnStart so that a later OnStart does not add a second pair of timers.
    /// </summary>
    bool _minuterieDemarree;

    public App()
    {
        InitializeComponent();
        UserAppTheme = Mui.AppTheme.Light;

        Services.EffetClic.ActiverPourTousLesBoutons();

        // On prepare la base et la caisse avant d'afficher le premier ecran.
        try
        {
            Data.DatabaseHelper.InitializeDatabase();
            Services.CaisseService.Initialiser();
        }
        catch (Exception)
        {
        }

        // Reached even if the database or till setup threw, because that exception is discarded.
        MainPage = Services.LicenceService.StatutActuel().Autorise ? CreerShell() : new Views.AbonnementPage();
    }

    public static Page CreerShell() => new AppShellDesktop();

    /// <summary>Ouvre l'application apres activation de la licence.</summary>
    public static void OuvrirApplication()
    {
        // Leaves an existing shell in place, so calling this twice does not rebuild navigation.
        if (Microsoft.Maui.Controls.Application.Current is App app && app.MainPage is not Shell)
        {
            app.MainPage = CreerShell();
        }
    }

    /// <summary>Bloque l'application en affichant l'ecran d'abonnement.</summary>
    public static void VerrouillerApplication()
    {
        if (Microsoft.Maui.Controls.Application.Current is App app && app.MainPage is not Views.AbonnementPage)
        {
            app.MainPage = new Views.AbonnementPage();
        }
    }

    protected override void OnStart()
    {
        base.OnStart();
        _ = ControlerLicenceAsync(forcerEnLigne: true);

        if (!_minuterieDemarree)
        {
            _minuterieDemarree = true;
            // Reverification de la licence toutes les 30 minutes et
            // tentative de synchronisation toutes les deux minutes.
            Dispatcher.StartTimer(TimeSpan.FromMinutes(30), () => { _ = ControlerLicenceAsync(forcerEnLigne: false); return true; });
            // Returning true keeps each timer repeating, and the tasks are not awaited, so a slow
            // check can overlap the next tick.
            Dispatcher.StartTimer(TimeSpan.FromMinutes(2), () => { _ = Services.SyncService.SynchroniserAsync(); return true; });
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
        _ = ControlerLicenceAsync(forcerEnLigne: false);
    }

    static async Task ControlerLicenceAsync(bool forcerEnLigne)
    {
        try
        {
            if (forcerEnLigne || Services.LicenceService.VerificationConseillee())
            {
                _ = await Services.LicenceService.VerifierEnLigneAsync();
            }

            if (forcerEnLigne)
            {
                // Au demarrage, on tente aussi la synchronisation.
                _ = Services.SyncService.SynchroniserAsync();
            }

            var statut = Services.LicenceService.StatutActuel();
            // The page swap is posted to the main thread because the await above may resume
            // elsewhere. This method never unlocks; only OuvrirApplication restores the shell.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!statut.Autorise)
                {
                    VerrouillerApplication();
                }
            });
        }
        catch (Exception)
        {
            // Verification impossible : on revalide plus tard.
        }
    }
}
