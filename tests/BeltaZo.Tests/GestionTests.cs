/*
 * Drives the management screens the way a user would: entries are filled by name, buttons clicked
 * by their text, list cards built from their item templates, private click handlers invoked by
 * reflection, and each alert answered through Dialogues before the next step. Results are then
 * checked both on the screens and directly in SQLite through Appli.Sql. Every test creates
 * products under a fresh random name, so lookups by name only match its own rows. The helpers at
 * the end carry the shared steps, with Point saving a whole point du jour for a chosen day.
 */
using System.Reflection;
using BeltaZo.Hote;
using BeltaZo.Services;
using BeltaZo.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls.Internals;

using static BeltaZo.Tests.Appli;

namespace BeltaZo.Tests;

/// <summary>Products, purchases, stock, point du jour, history and monthly report, driven from their screens.</summary>
public class GestionTests
{
    [Fact]
    public void ProduitAjouteModifieEtSupprime()
    {
        string nom = Nom();
        var liste = new ProduitsPage();
        var nav = Appli.Afficher(new NavigationPage(liste));
        // The + Nouveau button pushes the add page onto the navigation stack; the IsType check
        // confirms it is on top.
        Bouton(liste, "+ Nouveau").SendClicked();
        var ajout = Assert.IsType<AjouterProduitPage>(nav.CurrentPage);
        // Crate price 9000 for 24 bottles and a sale price of 500; the initial stock of 48 is
        // checked back on the listed item.
        Saisir(ajout, ("EntNom", nom), ("EntPrixVente", "500"), ("EntPrixAchat", "9000"), ("EntTailleCasier", "24"), ("EntStockInitial", "48"));
        Bouton(ajout, "Enregistrer").SendClicked();
        Assert.Equal("Succès", Alerte(ajout).Title);
        // Once the success alert is answered the add page is gone, leaving the list on top and
        // already holding the new product.
        Assert.Same(liste, nav.CurrentPage);
        var produit = Assert.Single(liste.ListeProduits, p => p.Nom == nom);
        Assert.Equal(48m, produit.StockInitial);
        // The crate price is formatted with N0, so the expected text follows the current culture's
        // group separator.
        Affiche(liste, "listeProduits", produit, nom, "500 FCFA la bouteille", $"Casier d'achat : {9000:N0} F (24 btls)");

        // The edit handler takes the product from the sender's BindingContext, as the list
        // template would set it.
        Clic(liste, "BtnModifierProduit_Clicked", new Button { BindingContext = produit });
        var modif = Assert.IsType<ModifierProduitPage>(nav.CurrentPage);
        // A non-numeric price is refused with an alert and nothing saved; the next attempt with
        // 600 succeeds.
        Saisir(modif, ("txtPrixVente", "six cents"));
        Bouton(modif, "Mettre à jour").SendClicked();
        Assert.Contains("Veuillez vérifier les valeurs numériques", Alerte(modif).Message);
        Saisir(modif, ("txtPrixVente", "600"));
        Bouton(modif, "Mettre à jour").SendClicked();
        Assert.Equal("Succès", Alerte(modif).Title);
        // The list is searched again after the update, so Single finds the reloaded item carrying
        // the new price.
        Assert.Contains("600 FCFA la bouteille", Carte(liste, "listeProduits", Assert.Single(liste.ListeProduits, p => p.Nom == nom)));

        // Deletion takes the id from CommandParameter and asks for confirmation first; answering
        // yes leads to the success alert.
        Clic(liste, "BtnSupprimerProduit_Clicked", new Button { CommandParameter = produit.Id });
        Assert.Equal("Confirmation", Alerte(liste, true).Title);
        Assert.Equal("Succès", Alerte(liste).Title);
        Assert.DoesNotContain(liste.ListeProduits, p => p.Nom == nom);
        // Deletion only sets EstSupprime to 1 and keeps the row, so the next checks show the stock
        // page, purchase page and till service each leaving flagged products out.
        Assert.Equal(1L, Sql("SELECT EstSupprime FROM Produits WHERE Nom = @n", ("@n", nom)));
        Assert.DoesNotContain(Appli.Afficher(new StockPage()).ListeStock, p => p.Nom == nom);
        Assert.DoesNotContain(Appli.Afficher(new AchatsPage()).ListeProduitsAchats, p => p.Nom == nom);
        Assert.DoesNotContain(CaisseService.Produits(), p => p.Nom == nom);
    }

    [Fact]
    public void UnProduitMalSaisiEstRefuse()
    {
        string nom = Nom();
        var page = Appli.Afficher(new AjouterProduitPage());
        (string champ, string valeur, string message, bool reponse)[] cas =
        {
            ("EntNom", "", "Veuillez entrer le nom du produit.", true),
            ("EntPrixVente", "cinq cents", "Veuillez vérifier les valeurs numériques", true),
            ("EntPrixAchat", "500", "Le prix d'achat du casier complet est trop bas", true),
            ("EntPrixAchat", "4000", "Votre bénéfice semble anormalement élevé", false),
            ("EntStockInitial", "douze", "Veuillez vérifier le stock initial", true),
        };
        // Each case refills the valid base values and then overrides one field, so one rule fails
        // per click. A crate at 500 is refused as too low; a crate at 4000 for 24 bottles sold at
        // 500 raises a question about the profit, and answering false cancels the save; the other
        // cases are errors dismissed with OK.
        foreach (var (champ, valeur, message, reponse) in cas)
        {
            Saisir(page, ("EntNom", nom), ("EntPrixVente", "500"), ("EntPrixAchat", "9000"), ("EntTailleCasier", "24"), (champ, valeur));
            Bouton(page, "Enregistrer").SendClicked();
            var alerte = Alerte(page, reponse);
            Assert.Contains(message, alerte.Message);
            if (!reponse) Assert.Equal("Non, je corrige", alerte.Cancel);
            // No further dialog may follow the answer, so the page stopped at the refusal.
            Assert.Null(Dialogues.EnAttente(page));
        }
        // None of the five attempts may have created a row under this name.
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM Produits WHERE Nom = @n", ("@n", nom)));
    }

    [Fact]
    public void UnAchatRemplitLeStockEtLHistorique()
    {
        string nom = Nom();
        // A product with the same values the add form uses, here with a stock of 10.
        long id = Produit(nom, 500, 9000, 24, 10);
        var page = Appli.Afficher(new NavigationPage(new AchatsPage()));
        var achats = (AchatsPage)page.CurrentPage;
        long avant = (long)Sql("SELECT COUNT(*) FROM Achats")!;

        // Validation checks the supplier first, then that some quantity was typed; neither refusal
        // may insert a purchase.
        Bouton(achats, "Valider l'achat").SendClicked();
        Assert.Contains("fournisseur", Alerte(achats).Message);
        Saisir(achats, ("TxtFournisseur", "Brasserie"), ("TxtAcheteur", "Awa"));
        Bouton(achats, "Valider l'achat").SendClicked();
        Assert.Contains("au moins une quantité", Alerte(achats).Message);
        Assert.Equal(avant, Sql("SELECT COUNT(*) FROM Achats"));

        var ligne = Assert.Single(achats.ListeProduitsAchats, p => p.Nom == nom);
        // Typing 2 in the row's entry means 2 crates: 2 × 9000 = 18000, shown in the running
        // totals.
        Taper(Appli.Element<CollectionView>(achats, "listeAchatsProduits"), ligne, "2");
        Assert.Equal("2 casiers", Appli.Element<Label>(achats, "LblNbCasiers").Text);
        Assert.Equal($"{18000:N0} F", Appli.Element<Label>(achats, "LblTotalCommande").Text);
        Bouton(achats, "Valider l'achat").SendClicked();
        Assert.Equal("Succès", Alerte(achats).Title);

        // Stock grows by crates times crate size: 10 + 2 × 24 = 58.
        Assert.Equal(58m, Convert.ToDecimal(Sql("SELECT StockInitial FROM Produits WHERE Id = @n", ("@n", id))));
        var historique = achats.ListeHistoriqueAchats.First();
        Assert.Equal((18000m, "Brasserie", "Awa"), (historique.MontantTotalGlobal, historique.Fournisseur, historique.Acheteur));
        // The form is reset after saving, so the crate count is back to zero.
        Assert.Equal("0 casier", Appli.Element<Label>(achats, "LblNbCasiers").Text);

        // Opening the newest history entry pushes its detail page, which lists one line per
        // product bought.
        Clic(achats, "BtnConsulterDetailAchat_Clicked", new Button { CommandParameter = historique.Id });
        var detail = Assert.IsType<DetailAchatPage>(page.CurrentPage);
        var ligneAchat = Assert.Single(detail.Details);
        Assert.Equal((nom, 2, 9000m, 18000m), (ligneAchat.ProduitNom, ligneAchat.Quantite, ligneAchat.PrixUnitaire, ligneAchat.MontantLigne));
    }

    [Fact]
    public void UnAchatInterrompuNEcritRien()
    {
        string premier = Nom(), second = premier + " b";
        long id = Produit(premier, 500, 9000, 24, 10);
        Produit(second, 500, 9000, 24, 10);
        // The trigger aborts the detail insert for the second product only, so the purchase fails
        // partway through its lines.
        Sql($"CREATE TRIGGER RefusDetail BEFORE INSERT ON AchatsDetails WHEN NEW.ProduitNom = '{second}' BEGIN SELECT RAISE(ABORT, 'refus'); END");
        // The trigger is dropped in finally so later purchases of any product can insert their
        // details.
        try
        {
            var achats = Appli.Afficher(new AchatsPage());
            long avant = (long)Sql("SELECT COUNT(*) FROM Achats")!;
            // Both names start with the first one, so each product gets one crate.
            foreach (var ligne in achats.ListeProduitsAchats.Where(p => p.Nom.StartsWith(premier)))
                Taper(Appli.Element<CollectionView>(achats, "listeAchatsProduits"), ligne, "1");
            Saisir(achats, ("TxtFournisseur", "Brasserie"));
            Bouton(achats, "Valider l'achat").SendClicked();
            Assert.Contains("Impossible d'enregistrer l'achat", Alerte(achats).Message);
            // No purchase header remains and the first product's stock is still 10, so all writes
            // of the failed purchase were undone together.
            Assert.Equal(avant, Sql("SELECT COUNT(*) FROM Achats"));
            Assert.Equal(10m, Convert.ToDecimal(Sql("SELECT StockInitial FROM Produits WHERE Id = @n", ("@n", id))));
        }
        finally { Sql("DROP TRIGGER RefusDetail"); }
    }

    [Fact]
    public void LeStockCompteBouteillesCasiersEtValeur()
    {
        string nom = Nom();
        Produit(nom, 500, 9000, 24, 60);
        var page = Appli.Afficher(new StockPage());
        var ligne = Assert.Single(page.ListeStock, p => p.Nom == nom);
        // 60 bottles in crates of 24 show as 2 crates plus 12; the value is 60 × 500 = 30000, the
        // stock at its sale price.
        Affiche(page, "listeStockProduits", ligne, "60", "2 casier(s) + 12", $"Valeur : {30000:N0} FCFA");
    }

    [Fact]
    public void LePointDuJourEnregistreVentesStockEtBilan()
    {
        string nom = Nom(), responsable = Nom();
        long id = Produit(nom, 500, 9000, 24, 60);
        var page = Appli.Afficher(new InventairePage());
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under en-US the count typed with a comma is still read as 40.5, giving 60 − 40.5 = 19.5
        // sold; the culture is restored in finally so later formatting is unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        try { Assert.Equal(19.5m, Compter(page, nom, "40,5").QuantiteVendueAuto); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // The same entry retyped with 40 gives 20 sold for 20 × 500 = 10000.
        var ligne = Compter(page, nom, "40");
        Affiche(page, "listeInventaireProduits", ligne, "Théorique : 60", "20", $"{10000:N0} F");

        Appli.Element<Button>(page, "BtnValiderPoint").SendClicked();
        Assert.Contains("montant versé", Alerte(page).Message);
        // The amount typed with a space as group separator is read as 9500, so the gap is 9500 −
        // 10000 = −500, shown in red.
        Saisir(page, ("TxtSommeRecue", "9 500"));
        Appli.Element<Button>(page, "BtnValiderPoint").SendClicked();
        var ecart = Appli.Element<Label>(page, "LblEcart");
        Assert.Equal(($"{-500:N0} FCFA", Color.FromArgb("#DC2626")), (ecart.Text, ecart.TextColor));

        // A blank responsible name is refused before anything is saved.
        Saisir(page, ("TxtResponsable", " "));
        Appli.Element<Button>(page, "BtnEnregistrerDefinitif").SendClicked();
        Assert.Equal("Responsable", Alerte(page).Title);
        Saisir(page, ("TxtResponsable", responsable));
        Appli.Element<Button>(page, "BtnEnregistrerDefinitif").SendClicked();
        Assert.Equal("Succès", Alerte(page).Title);

        // Saving writes one Ventes row of 20 for 10000, sets stock to the counted 40, and stores
        // the day report with its shortage status and one product line.
        Assert.Equal("20|10000", Sql("SELECT QuantiteVendue || '|' || MontantTotal FROM Ventes WHERE ProduitId = @n", ("@n", id)));
        Assert.Equal(40m, Convert.ToDecimal(Sql("SELECT StockInitial FROM Produits WHERE Id = @n", ("@n", id))));
        Assert.Equal($"Manquant de {-500:N0} FCFA|10000|9500", Sql("SELECT StatutCaisse || '|' || VenteTotale || '|' || SommeRecue FROM BilansJournee WHERE Responsable = @n", ("@n", responsable)));
        Assert.Equal("20|10000|40", Sql(@"SELECT L.QuantiteVendue || '|' || L.MontantVendu || '|' || L.StockRestant FROM LignesBilanJournee L
                                                JOIN BilansJournee B ON B.Id = L.BilanId WHERE B.Responsable = @n AND L.NomProduit = @v", ("@n", responsable), ("@v", nom)));
    }

    [Fact]
    public void UnPointSansComptageOuAuDelaDuStockNEcritRien()
    {
        string nom = Nom();
        long id = Produit(nom, 500, 9000, 24, 60);
        // One string sums up what a save would touch (report count, sale count, this product's
        // stock); it must be unchanged after each refused attempt.
        string ecrits = "SELECT (SELECT COUNT(*) FROM BilansJournee) || '|' || (SELECT COUNT(*) FROM Ventes) || '|' || (SELECT StockInitial FROM Produits WHERE Id = @n)";
        var avant = Sql(ecrits, ("@n", id));
        // An empty count means nothing was counted; 61 is above the theoretical stock of 60.
        foreach (var (reste, message) in new[] { ("", "au moins un produit"), ("61", "ne peut pas être supérieur au stock théorique") })
        {
            var page = Appli.Afficher(new InventairePage());
            Compter(page, nom, reste);
            Saisir(page, ("TxtSommeRecue", "0"), ("TxtResponsable", "Awa"));
            Appli.Element<Button>(page, "BtnValiderPoint").SendClicked();
            Appli.Element<Button>(page, "BtnEnregistrerDefinitif").SendClicked();
            Assert.Contains(message, Alerte(page).Message);
            Assert.Equal(avant, Sql(ecrits, ("@n", id)));
        }
    }

    [Fact]
    public void LInventaireDeControleCompteDesPertesHorsVentesEtHorsBilanMensuel()
    {
        string nom = Nom(), responsable = Nom();
        long id = Produit(nom, 500, 9000, 24, 60);
        var page = Appli.Afficher(new InventairePage());
        // Control mode retitles the page, relabels the sold column as missing and hides the
        // amount-received tile.
        Appli.Element<Button>(page, "BtnModeControle").SendClicked();
        Assert.Equal(("Inventaire de contrôle", "Manquants", false), (Appli.Element<Label>(page, "LblTitrePage").Text,
            Appli.Element<Label>(page, "LblColVendus").Text, Appli.Element<Border>(page, "TuileVerse").IsVisible));
        Appli.Element<DatePicker>(page, "datePickerInventaire").Date = new DateTime(2004, 7, 15);
        // Counting 50 of 60 records 10 bottles missing, valued 10 × 500 = 5000, with no received
        // amount typed.
        Compter(page, nom, "50");
        Saisir(page, ("TxtResponsable", responsable));
        Appli.Element<Button>(page, "BtnValiderPoint").SendClicked();
        Appli.Element<Button>(page, "BtnEnregistrerDefinitif").SendClicked();
        Assert.Contains("Inventaire de contrôle", Alerte(page).Message);

        // Losses are not sales: no Ventes row, stock set to the counted 50, and the month of the
        // chosen date is absent from the monthly report.
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM Ventes WHERE ProduitId = @n", ("@n", id)));
        Assert.Equal(50m, Convert.ToDecimal(Sql("SELECT StockInitial FROM Produits WHERE Id = @n", ("@n", id))));
        Assert.Equal($"Inventaire de contrôle : pertes {5000:N0} FCFA", Sql("SELECT StatutCaisse FROM BilansJournee WHERE Responsable = @n", ("@n", responsable)));
        Assert.DoesNotContain(Appli.Afficher(new BilanMensuelPage()).ListeBilanMensuel, m => m.CleTri == "2004-07");
    }

    [Fact]
    public void LHistoriqueMontreLesPointsDuPlusRecentEtLeurDetail()
    {
        string nom = Nom(), responsable = Nom();
        Produit(nom, 500, 9000, 24, 60);
        // Two points on consecutive days: 40 left of 60 sells 20 with a −500 gap, then 30 left of
        // 40 sells 10.
        Point(nom, "40", "9500", responsable, new DateTime(2005, 2, 10));
        Point(nom, "30", "5000", responsable, new DateTime(2005, 2, 11));
        var historique = new HistoriquePage();
        var nav = Appli.Afficher(new NavigationPage(historique));
        // The status text ends with the responsible's name, which picks out these reports among
        // all others; they must come newest first.
        var miens = historique.ListeBilans.Where(b => b.StatutCaisse.EndsWith(" · par " + responsable)).ToList();
        Assert.Equal(new[] { "11/02/2005", "10/02/2005" }, miens.Select(b => b.DateFormatee));
        Assert.Contains($"Manquant de {-500:N0} FCFA · par {responsable}", Carte(historique, "listeBilans", miens[1]));

        // miens[1] is the earlier point, whose detail holds its single product line: 20 sold,
        // 10000, 40 left.
        Clic(historique, "BtnConsulterBilan_Clicked", new Button { CommandParameter = miens[1].Id });
        var detail = Assert.IsType<DetailBilanPage>(nav.CurrentPage);
        var ligne = Assert.Single(detail.LignesProduits);
        Assert.Equal((nom, 20m, 10000m, 40m), (ligne.NomProduit, ligne.QuantiteVendue, ligne.MontantVendu, ligne.StockRestant));
        Assert.Equal($"{-500:N0} F", Appli.Element<Label>(detail, "LblEcart").Text);
    }

    [Fact]
    public void LeBilanMensuelRassemblePointsCaisseEtAchatsPuisSeCloture()
    {
        string nom = Nom();
        long id = Produit(nom, 500, 9000, 24, 60);
        // The point sells 20 of 60 for 10000; one crate bought later in the same month adds 9000
        // of purchases.
        Point(nom, "40", "10000", Nom(), new DateTime(2006, 3, 10));
        var achats = Appli.Afficher(new AchatsPage());
        Appli.Element<DatePicker>(achats, "datePickerAchat").Date = new DateTime(2006, 3, 12);
        Saisir(achats, ("TxtFournisseur", "Brasserie"));
        Taper(Appli.Element<CollectionView>(achats, "listeAchatsProduits"), achats.ListeProduitsAchats.Single(p => p.Nom == nom), "1");
        Bouton(achats, "Valider l'achat").SendClicked();
        // The success alert must be answered before the next page is shown.
        Alerte(achats);
        // A till order of that month (the till dates its orders now).
        Sql(@"INSERT INTO Commandes (DateHeure, ServeurNom, Total, ModePaiement) VALUES ('2006-03-14 12:00:00', 'Awa', 3000, 'especes');
                   INSERT INTO LignesCommande (CommandeId, ProduitId, ProduitNom, Quantite, PrixUnitaire, SousTotal, CoutAchat)
                   VALUES (last_insert_rowid(), @n, @v, 6, 500, 3000, 1000);", ("@n", id), ("@v", nom));

        var bilan = new BilanMensuelPage();
        var nav = Appli.Afficher(new NavigationPage(bilan));
        BilanMensuelModel Mois() => Assert.Single(bilan.ListeBilanMensuel, m => m.CleTri == "2006-03");
        // Turnover 10000 + 3000 from the till order = 13000; cost is 20 bottles at 9000 / 24 =
        // 375, so 7500, plus the order's 1000 = 8500; profit 13000 − 8500 = 4500.
        var chiffres = (13000m, 9000m, 8500m, 4500m);
        Assert.Equal(("Mars 2006", chiffres), (Mois().MoisAnnee, (Mois().ChiffreAffaires, Mois().TotalAchats, Mois().TotalCapital, Mois().TotalBenefice)));

        // Closing asks for confirmation; answering yes marks the month closed.
        Clic(bilan, "BtnCloturer_Clicked", new Button { CommandParameter = "2006-03" });
        Assert.Equal("Clôture", Alerte(bilan, true).Title);
        Assert.Equal("Succès", Alerte(bilan).Title);
        Assert.True(Mois().EstCloture);
        // A point saved after closing in the same month must leave the stored figures unchanged,
        // checked once the page is shown again.
        Point(nom, "30", "5000", Nom(), new DateTime(2006, 3, 20));
        Appli.Afficher(nav);
        Assert.Equal(chiffres, (Mois().ChiffreAffaires, Mois().TotalAchats, Mois().TotalCapital, Mois().TotalBenefice));

        Clic(bilan, "BtnConsulter_Clicked", new Button { CommandParameter = "2006-03" });
        var detail = Assert.IsType<DetailMensuelPage>(nav.CurrentPage);
        Assert.Equal(nom, Assert.Single(detail.Statistiques).NomProduit);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Point du jour on a given day: the product's count and the amount received, then saved.</summary>
    private static void Point(string nom, string reste, string recu, string responsable, DateTime jour)
    {
        var page = Appli.Afficher(new InventairePage());
        Appli.Element<DatePicker>(page, "datePickerInventaire").Date = jour;
        Compter(page, nom, reste);
        Saisir(page, ("TxtSommeRecue", recu), ("TxtResponsable", responsable));
        Appli.Element<Button>(page, "BtnValiderPoint").SendClicked();
        Appli.Element<Button>(page, "BtnEnregistrerDefinitif").SendClicked();
        // Each point must end on the success alert, so a refused save fails the calling test here.
        Assert.Equal("Succès", Alerte(page).Title);
    }

    private static ProduitInventaireItem Compter(InventairePage page, string nom, string reste)
    {
        // Single fails if the product is missing or listed twice.
        var ligne = Assert.Single(page.ProduitsInventaire, p => p.Nom == nom);
        Taper(Appli.Element<CollectionView>(page, "listeInventaireProduits"), ligne, reste);
        return ligne;
    }

    /// <summary>
    /// Eight hex characters of a new GUID keep each name distinct between tests.
    /// </summary>
    private static string Nom() => "Flag " + Guid.NewGuid().ToString("N")[..8];

    private static void Saisir(Page page, params (string nom, string texte)[] champs)
    {
        foreach (var (nom, texte) in champs) Appli.Element<Entry>(page, nom).Text = texte;
    }

    /// <summary>A CollectionView item as the list's template builds it.</summary>
    private static View Vue(CollectionView liste, object item)
    {
        // A new view is built on each call, so nothing is shared with views the page itself
        // displays.
        var vue = (View)liste.ItemTemplate.CreateContent();
        vue.BindingContext = item;
        return vue;
    }

    private static HashSet<string> Carte(Page page, string liste, object item)
        => Demarrage.Textes(Vue(Appli.Element<CollectionView>(page, liste), item)).ToHashSet();

    private static void Affiche(Page page, string liste, object item, params string[] textes)
        => Assert.Subset(Carte(page, liste, item), textes.ToHashSet());

    /// <summary>
    /// The item template must hold exactly one Entry; the typed text reaches the item only through
    /// that Entry's binding.
    /// </summary>
    private static void Taper(CollectionView liste, object item, string texte)
        => Vue(liste, item).GetVisualTreeDescendants().OfType<Entry>().Single().Text = texte;

    /// <summary>Calls a private handler with the sender its template would give.</summary>
    private static void Clic(Page page, string gestionnaire, Button emetteur)
        => page.GetType().GetMethod(gestionnaire, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [emetteur, EventArgs.Empty]);

    /// <summary>Answers the alert the page waits on (OK by default) and returns it.</summary>
    private static AlertArguments Alerte(Page page, bool reponse = true)
    {
        // Fails unless the page is waiting on an alert rather than on nothing or another kind of
        // dialog.
        var alerte = Assert.IsType<AlertArguments>(Dialogues.EnAttente(page));
        Dialogues.Repondre(page, reponse);
        return alerte;
    }
}
