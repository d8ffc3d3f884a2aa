/*
 * Startup and screen-opening checks against the app hosted by Appli, plus one till-line
 * calculation. The startup test reads the first page and the SQLite tables the start created. The
 * screen test flattens the desktop shell into its pages, adds the pages that need an argument
 * (seeding one purchase for its detail), and shows each one.
 */
using BeltaZo.Hote;
using BeltaZo.Models;
using BeltaZo.Views;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Tests;

public class DemarrageTests
{
    [Fact]
    public void LeDemarrageCreeLeSchemaEtSansLicenceMontreLAbonnement()
    {
        // With no licence stored, the first page must be the subscription screen; the cast keeps
        // it for the text checks below.
        var page = Assert.IsType<AbonnementPage>(Appli.PremierePage);

        using var conn = Data.DatabaseHelper.GetConnection();
        conn.Open();
        // sqlite_master lists every table, so the subset check only fails when a required table is
        // absent; extra tables are allowed.
        using var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", conn);
        var tables = new List<string>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "Produits", "Achats", "AchatsDetails", "Ventes",
            "BilansJournee", "BilansMensuelsArchive", "Equipe", "Commandes", "LignesCommande" });

        var textes = Demarrage.Textes(page).ToList();
        Assert.Contains("NON ACTIVÉE", textes);
        Assert.Contains(Services.IdentifiantAppareil.Obtenir(), textes);
    }

    [Fact]
    public void ChaqueEcranSOuvre()
    {
        var shell = Appli.Afficher(new AppShellDesktop());
        // Shell items nest three levels (item, section, content); each content's template is
        // instantiated to get the page it would show.
        var pages = shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
            .Select(c => (Page)c.ContentTemplate.CreateContent()).ToList();
        // Adding or removing a menu entry changes this count of 13.
        Assert.Equal(13, pages.Count);

        int achat = Achat();
        pages.Add(new AjouterProduitPage());
        pages.Add(new ModifierProduitPage(new Views.ProduitModel { Id = "1", Nom = "Flag", PrixVente = 500, PrixAchatCasier = 9000, TypeCasier = 24 }));
        pages.Add(new DetailAchatPage(achat));
        pages.Add(new DetailBilanPage(new BilanItemModel { Id = "1", DateBilan = "2026-01-01" }));
        pages.Add(new DetailMensuelPage(new BilanMensuelModel { CleTri = "2026-01", MoisAnnee = "01/2026" }));
        foreach (var page in pages)
            Appli.Afficher(page);
    }

    private static int Achat()
    {
        // A daily report's lines only exist once "Point du jour" has saved one; this page opens from it.
        Appli.Sql("CREATE TABLE IF NOT EXISTS LignesBilanJournee (Id INTEGER PRIMARY KEY AUTOINCREMENT, BilanId INTEGER, NomProduit TEXT, QuantiteVendue DECIMAL, MontantVendu DECIMAL, StockRestant DECIMAL)");
        // Both statements run in one call; the scalar is the new Achats id, converted from
        // SQLite's 64-bit integer for the detail page.
        return Convert.ToInt32(Appli.Sql("INSERT INTO Achats (DateAchat, Fournisseur, MontantTotal) VALUES ('2026-01-01', 'Brasserie', 0); SELECT last_insert_rowid();"));
    }
}

public class LigneTicketTests
{
    [Fact]
    public void UneDoseSortDuStockSaPartDeBouteilleEtSonCout()
    {
        var produit = new ProduitCaisse { VenteDose = true, DosesParBouteille = 20, PrixDose = 300, CoutBouteille = 6000 };
        var dose = new LigneTicket { Produit = produit, Unite = "dose", PrixUnitaire = 300, Quantite = 3 };
        var bouteille = new LigneTicket { Produit = produit, Unite = "bouteille", PrixUnitaire = 5000, Quantite = 3 };

        // Three doses take 3 / 20 = 0.15 bottle from stock, cost 0.15 × 6000 = 900 and sell for 3
        // × 300 = 900; a bottle line of 3 takes 3 whole bottles.
        Assert.Equal(0.15m, dose.QuantiteStock);
        Assert.Equal(900m, dose.CoutAchat);
        Assert.Equal(900m, dose.SousTotal);
        Assert.Equal(3m, bouteille.QuantiteStock);
    }
}
