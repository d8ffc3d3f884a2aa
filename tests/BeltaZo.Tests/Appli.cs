using BeltaZo.Hote;
using BeltaZo.Services;
using Microsoft.Data.Sqlite;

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

    /// <summary>Runs SQL on the app's database (test data and checks) and returns the first value.</summary>
    public static object? Sql(string sql, params (string, object)[] valeurs)
    {
        using var conn = Data.DatabaseHelper.GetConnection();
        conn.Open();
        using var cmd = new SqliteCommand(sql, conn);
        foreach (var (k, v) in valeurs) cmd.Parameters.AddWithValue(k, v);
        return cmd.ExecuteScalar();
    }

    /// <summary>Stores a product as AjouterProduitPage does: the row, then its bar options.</summary>
    public static long Produit(string nom, decimal prix, decimal prixCasier, int casier, decimal stock, int doses = 0, decimal prixDose = 0)
    {
        Sql("INSERT INTO Produits (Nom, PrixVente, PrixAchatCasier, TypeCasier, StockInitial, EstSupprime) VALUES (@n, @p, @c, @t, @s, 0)",
            ("@n", nom), ("@p", prix), ("@c", prixCasier), ("@t", casier), ("@s", stock));
        long id = CaisseService.DernierProduitAjoute();
        if (doses > 0)
            CaisseService.EnregistrerOptions(id, new CaisseService.OptionsBar { VenteDose = true, DosesParBouteille = doses, PrixDose = prixDose });
        return id;
    }

    public static Button Bouton(Element racine, string texte)
        => racine.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == texte);
}
