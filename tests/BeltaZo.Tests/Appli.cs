using BeltaZo.Hote;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaZo.Tests;

/// <summary>
/// The app keeps static state, so the run shares one data folder and one started App; each test
/// shows its pages in that App's window and makes the rows it reads.
/// </summary>
public static class Appli
{
    public static string Dossier { get; }
    public static Window Fenetre { get; }
    /// <summary>The page the app showed when it started.</summary>
    public static Page PremierePage { get; }

    /// <summary>Starts the app when the test assembly loads, before any test builds a page.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Demarrer() => _ = Fenetre;

    static Appli()
    {
        Dossier = Path.Combine(Path.GetTempPath(), "beltazo-tests-" + Guid.NewGuid().ToString("N"));
        Plateforme.Installer(Dossier);
        Fenetre = Demarrage.Lancer();
        PremierePage = Fenetre.Page!;
    }

    /// <summary>Shows the page as the window's page, so it appears (OnAppearing runs).</summary>
    public static T Afficher<T>(T page) where T : Page
    {
        Fenetre.Page = page;
        return page;
    }

    public static T Element<T>(Element page, string nom) where T : class
        => page.FindByName<T>(nom) ?? throw new InvalidOperationException($"{nom} introuvable");

    /// <summary>Waits for work a handler left running (awaited I/O, timers).</summary>
    public static void Attendre(Func<bool> condition, int millisecondes = 5000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(millisecondes);
        while (!condition())
        {
            if (DateTime.UtcNow > fin) throw new TimeoutException("La condition attendue n'est pas venue.");
            Thread.Sleep(20);
        }
    }
}
