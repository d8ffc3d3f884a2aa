/*
 * Drives the team, till, daily-sales and credits pages and CaisseService through their controls,
 * then checks the results with SQL. All tests share one database and the service's signed-in
 * member. Each test therefore gives its rows names ending in a random key and signs out around its
 * work. Pages wait on dialogs, which are read and answered in queue order through Dialogues, so
 * each Repondre call answers the next pending prompt, alert or action sheet. Private page fields
 * are read by reflection. Template rows are built by hand and bound to their items, because no
 * platform realizes list items here.
 */
using System.Reflection;
using BeltaZo.Hote;
using BeltaZo.Models;
using BeltaZo.Services;
using BeltaZo.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls.Internals;

using static BeltaZo.Tests.Appli;

namespace BeltaZo.Tests;

/// <summary>Team, till, daily sales and credits, driven from their screens (jobs 11 to 14).</summary>
public class CaisseTests
{
    /// <summary>
    /// Public is included so Champ finds a page field whether it is declared public or private. The
    /// same flags reach the non-public SendTapped.
    /// </summary>
    private const BindingFlags Prive = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    [Fact]
    public void LEquipeCommenceParLeGerantEtSesCodesPinGardentLesChangements()
    {
        // With the team emptied, the page opens in first-manager mode, and the first member added
        // gets the gerant role without being asked for any PIN.
        Sql("DELETE FROM Equipe");
        CaisseService.Deconnecter();
        var page = Appli.Afficher(new EquipePage());
        var titre = Appli.Element<Label>(page, "LblTitreAjout");
        var message = Appli.Element<Label>(page, "LblMessage");
        Assert.Equal("Créer le gérant", titre.Text);

        Ajouter(page, "Awa", "1234");
        Assert.Equal("gerant", Sql("SELECT Role FROM Equipe WHERE Nom = 'Awa'"));
        Assert.Equal("Ajouter un membre", titre.Text);

        Ajouter(page, "Koffi", "5678");
        // Once the team has a manager, adding a member prompts for a manager PIN. A wrong answer
        // raises an alert titled "Code incorrect", which must be answered before the queue moves
        // on, and no row is written.
        Dialogues.Repondre(page, "0000");
        Assert.Equal("Code incorrect", Assert.IsType<AlertArguments>(Dialogues.EnAttente(page)).Title);
        Dialogues.Repondre(page, true);
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM Equipe WHERE Nom = 'Koffi'"));
        Ajouter(page, "Koffi", "5678");
        Dialogues.Repondre(page, "1234");
        Assert.Equal("serveur", Sql("SELECT Role FROM Equipe WHERE Nom = 'Koffi'"));

        // Each bad entry is answered with the right manager PIN, so only the input itself causes
        // the refusal. The third case has a leading space and a lower-case first letter, yet it is
        // refused as a duplicate. The team stays at two members.
        foreach (var (nom, pin, refus) in new[] { ("A", "1111", "Saisissez le nom (2 lettres minimum)."),
                     ("Zoé", "12a4", "Le code PIN doit faire exactement 4 chiffres."), (" koffi", "2222", "Un membre porte déjà ce nom.") })
        {
            Ajouter(page, nom, pin);
            Dialogues.Repondre(page, "1234");
            Assert.Equal(refus, message.Text);
        }
        Assert.Equal(2L, Sql("SELECT COUNT(*) FROM Equipe"));

        // Retiring the only manager is refused with an alert titled "Impossible", and the member
        // stays active.
        Bouton(Membre(page, "Awa"), "Retirer").SendClicked();
        Assert.Equal("Impossible", Assert.IsType<AlertArguments>(Dialogues.EnAttente(page)).Title);
        Dialogues.Repondre(page, true);
        Assert.Equal(1L, Sql("SELECT Actif FROM Equipe WHERE Nom = 'Awa'"));

        Bouton(Membre(page, "Koffi"), "Code PIN").SendClicked();
        // The first prompt takes the manager PIN and the second takes the new PIN. After that,
        // only the new PIN signs the member in.
        Dialogues.Repondre(page, "1234");
        Dialogues.Repondre(page, "4321");
        Assert.Equal("Code PIN de Koffi modifié.", message.Text);
        var koffi = CaisseService.Equipe().Single(m => m.Nom == "Koffi");
        Assert.False(CaisseService.Connecter(koffi, "5678"));
        Assert.True(CaisseService.Connecter(koffi, "4321"));
        CaisseService.Deconnecter();
    }

    [Fact]
    public void LaCaisseOuvreAuPinDuServeurEtEncaisseBouteillesEtDoses()
    {
        // Eight hex characters of a new GUID keep this test's names apart from rows left by the
        // other tests.
        var cle = Guid.NewGuid().ToString("N")[..8];
        CaisseService.AjouterMembre("Chef " + cle, "7070", "gerant");
        CaisseService.AjouterMembre("Serveur " + cle, "3131", "serveur");
        long biere = Produit("Bière " + cle, 1000, 12000, 12, 24);
        // The bottle sells for 5000 and the bar also sells it as 20 doses at 300 each.
        long whisky = Produit("Whisky " + cle, 5000, 60000, 12, 10, doses: 20, prixDose: 300);
        CaisseService.Deconnecter();
        var page = Appli.Afficher(new CaissePage());

        var tuiles = Champ<FlexLayout>(page, "ListeEquipe").Children.Cast<View>().ToList();
        Assert.Contains("Serveur " + cle, tuiles.SelectMany(Demarrage.Textes));
        Assert.Contains("Chef " + cle, tuiles.SelectMany(Demarrage.Textes));
        Toucher(tuiles.Single(t => t.BindingContext is MembreEquipe m && m.Nom == "Serveur " + cle));
        var pin = Champ<Entry>(page, "TxtPin");
        // A wrong PIN shows the error and keeps PanneauCaisse hidden. The right PIN opens it and
        // names the signed-in waiter.
        pin.Text = "0000";
        Bouton(page, "Ouvrir la caisse").SendClicked();
        Assert.Equal("Code PIN incorrect.", Champ<Label>(page, "LblPinErreur").Text);
        Assert.False(Champ<Grid>(page, "PanneauCaisse").IsVisible);
        pin.Text = "3131";
        Bouton(page, "Ouvrir la caisse").SendClicked();
        Assert.True(Champ<Grid>(page, "PanneauCaisse").IsVisible);
        Assert.Equal("Serveur " + cle, Champ<Label>(page, "LblServeur").Text);

        var produits = Champ<CollectionView>(page, "ListeProduits");
        // The cards are built from the item template, so their texts and buttons can be read and
        // clicked.
        var carteBiere = Carte(produits, biere);
        var carteWhisky = Carte(produits, whisky);
        Assert.Contains(CaisseOutils.Francs(1000), Demarrage.Textes(carteBiere));
        // A product without doses shows no dose button. The whisky shows both its dose price and
        // the bottle button text that ProduitCaisse.BoutonBouteille gives.
        Assert.DoesNotContain(Demarrage.Textes(carteBiere), t => t.StartsWith("[Dose"));
        Assert.Contains("[Dose 300]", Demarrage.Textes(carteWhisky));
        Assert.Contains($"[{((ProduitCaisse)carteWhisky.BindingContext).BoutonBouteille}]", Demarrage.Textes(carteWhisky));

        var ticket = Champ<System.Collections.ObjectModel.ObservableCollection<LigneTicket>>(page, "_ticket");
        // A tap on a card adds that product in its default unit: a bottle for the beer, a dose for
        // the whisky, which sells by the dose.
        Toucher(carteBiere);
        Toucher(carteWhisky);
        Assert.Equal(new[] { "bouteille", "dose" }, ticket.Select(l => l.Unite));
        // The dose button raises the existing dose line to 2. The bottle button opens a separate
        // whisky line, because lines are kept apart by unit.
        Bouton(carteWhisky, "Dose 300").SendClicked();
        Bouton(carteWhisky, ((ProduitCaisse)carteWhisky.BindingContext).BoutonBouteille).SendClicked();
        Assert.Equal(new[] { (1, "bouteille"), (2, "dose"), (1, "bouteille") }, ticket.Select(l => (l.Quantite, l.Unite)));
        // "+" raises the beer line to 2. "−" on the whisky bottle line, which holds 1, removes it,
        // leaving two lines of 2. Total: 2×1000 + 2×300 = 2600.
        Bouton(Ligne(page, ticket[0]), "+").SendClicked();
        Bouton(Ligne(page, ticket[2]), "−").SendClicked();
        Assert.Equal(new[] { 2, 2 }, ticket.Select(l => l.Quantite));
        Assert.Equal(CaisseOutils.Francs(2600), Champ<Label>(page, "LblTotal").Text);

        // Vider first asks for confirmation, and only a true answer empties the ticket.
        Bouton(page, "Vider").SendClicked();
        Dialogues.Repondre(page, true);
        Assert.Empty(ticket);

        // The search text differs in case from the product name and still finds it. Emptying the
        // search brings back the whole list, which the following taps rely on.
        Champ<Entry>(page, "TxtRecherche").Text = "whisky " + cle;
        Assert.Equal(new[] { whisky }, ((IEnumerable<ProduitCaisse>)produits.ItemsSource).Select(p => p.Id));
        Champ<Entry>(page, "TxtRecherche").Text = "";

        // Two beer taps give 2 bottles at 1000 and three whisky taps give 3 doses at 300, so the
        // order holds 2 lines and totals 2900.
        Toucher(carteBiere);
        Toucher(carteBiere);
        Toucher(carteWhisky);
        Toucher(carteWhisky);
        Toucher(carteWhisky);
        Champ<Button>(page, "BtnEspeces").SendClicked();
        var id = (long)Sql("SELECT MAX(Id) FROM Commandes")!;
        Assert.StartsWith($"✓ Commande n°{id}", Champ<Label>(page, "LblMessage").Text);
        Assert.Empty(ticket);
        Assert.Equal("Serveur " + cle, Sql("SELECT ServeurNom FROM Commandes WHERE Id = @id", ("@id", id)));
        Assert.Equal(2900.0, Sql("SELECT Total FROM Commandes WHERE Id = @id", ("@id", id)));
        Assert.Equal(2L, Sql("SELECT COUNT(*) FROM LignesCommande WHERE CommandeId = @id", ("@id", id)));
        // The beer drops from 24 to 22 bottles. Each dose removes 1/20 of a bottle, so the whisky
        // goes from 10 to 10 − 3/20 = 9.85.
        Assert.Equal(22.0, Convert.ToDouble(Sql("SELECT StockInitial FROM Produits WHERE Id = @id", ("@id", biere))));
        Assert.Equal(9.85, Convert.ToDouble(Sql("SELECT StockInitial FROM Produits WHERE Id = @id", ("@id", whisky))));

        Toucher(carteBiere);
        // A credit sale prompts for the client's name. A blank answer cancels it: no order is
        // written and the ticket is kept.
        Champ<Button>(page, "BtnCredit").SendClicked();
        Assert.IsType<PromptArguments>(Dialogues.EnAttente(page));
        Dialogues.Repondre(page, "  ");
        Assert.Equal(id, Sql("SELECT MAX(Id) FROM Commandes"));
        Assert.Single(ticket);
        CaisseService.Deconnecter();
    }

    [Fact]
    public void LesVentesDuJourSeTotalisentEtUneAnnulationDemandeLeGerant()
    {
        var cle = Guid.NewGuid().ToString("N")[..8];
        var jour = new DateTime(2019, 6, 15);
        long coca = Produit("Coca " + cle, 500, 6000, 12, 30);
        CaisseService.AjouterMembre("Patron " + cle, "8181", "gerant");
        // At 500 each, the first waiter sells 2 in cash, 4 by mobile and 1 on credit, and the
        // second sells 3 in cash.
        Vendre("Ali " + cle, coca, (2, "especes", null), (4, "mobile", null), (1, "credit", "Yao"));
        Vendre("Ben " + cle, coca, (3, "especes", null));
        // substr from the 11th character keeps what follows the first ten characters, so each of
        // this test's orders is moved to the chosen day with its time left as it was.
        Sql("UPDATE Commandes SET DateHeure = @j || substr(DateHeure, 11) WHERE ServeurNom LIKE @s",
            ("@j", "2019-06-15"), ("@s", "% " + cle));
        var page = Appli.Afficher(new VentesJourPage());
        Appli.Element<DatePicker>(page, "DateJour").Date = jour;

        string Texte(string nom) => Appli.Element<Label>(page, nom).Text;
        // Cash is (2+3)×500 = 2500, mobile 4×500 = 2000 and credit 1×500 = 500, for 5000 in all.
        // Per waiter this gives 3500 over 3 orders and 1500 over 1.
        Assert.Equal(CaisseOutils.Francs(5000), Texte("LblTotal"));
        Assert.Equal((CaisseOutils.Francs(2500), CaisseOutils.Francs(2000), CaisseOutils.Francs(500)),
            (Texte("LblEspeces"), Texte("LblMobile"), Texte("LblCredit")));
        var serveurs = Demarrage.Textes(Appli.Element<VerticalStackLayout>(page, "ListeServeurs")).ToList();
        Assert.Equal(new[] { "Ali " + cle, "3 commande(s)", CaisseOutils.Francs(3500), "Ben " + cle, "1 commande(s)", CaisseOutils.Francs(1500) }, serveurs);
        var commandes = Appli.Element<VerticalStackLayout>(page, "ListeCommandes");
        Assert.Equal(4, commandes.Children.Count);
        Assert.Contains($"Ali {cle}  ·  Crédit · Yao", Demarrage.Textes(commandes));

        var mobile = (CommandeResume)commandes.Children.Cast<View>().Single(v => ((CommandeResume)v.BindingContext).ModePaiement == "mobile").BindingContext;
        Bouton(Ligne(commandes, mobile), "Annuler").SendClicked();
        // A wrong manager PIN raises an alert, answered with true. The order stays active and the
        // totals do not move.
        Dialogues.Repondre(page, "0990");
        Dialogues.Repondre(page, true);
        Assert.Equal(0L, Sql("SELECT Annulee FROM Commandes WHERE Id = @id", ("@id", mobile.Id)));
        Assert.Equal(CaisseOutils.Francs(5000), Texte("LblTotal"));

        Bouton(Ligne(commandes, mobile), "Annuler").SendClicked();
        // The right PIN cancels the order and records the manager in AnnuleePar. The total falls
        // by 2000 to 3000, mobile falls to zero, and the stock gets its 4 back: 30 − 10 sold + 4 =
        // 24.
        Dialogues.Repondre(page, "8181");
        Assert.Equal("Patron " + cle, Sql("SELECT AnnuleePar FROM Commandes WHERE Id = @id", ("@id", mobile.Id)));
        Assert.Contains($"Ali {cle}  ·  ANNULÉE", Demarrage.Textes(commandes));
        Assert.Equal((CaisseOutils.Francs(3000), CaisseOutils.Francs(0)), (Texte("LblTotal"), Texte("LblMobile")));
        Assert.Equal(30.0 - 6, Convert.ToDouble(Sql("SELECT StockInitial FROM Produits WHERE Id = @id", ("@id", coca))));
    }

    [Fact]
    public void UnCreditReglePaieEnEspecesQuitteLaListe()
    {
        var cle = Guid.NewGuid().ToString("N")[..8];
        // Every earlier credit is marked settled, so the list holds only the credit made here.
        Sql("UPDATE Commandes SET CreditRegle = 1 WHERE ModePaiement = 'credit'");
        long fanta = Produit("Fanta " + cle, 600, 7200, 12, 12);
        Vendre("Eli " + cle, fanta, (2, "credit", "Kadi " + cle));
        var page = Appli.Afficher(new CreditsPage());

        var liste = Appli.Element<VerticalStackLayout>(page, "ListeCredits");
        var ligne = Assert.Single(liste.Children.Cast<View>());
        var textes = Demarrage.Textes(ligne).ToList();
        // The row names the client, then the quantity and product, and shows 2×600 = 1200.
        Assert.Equal(new[] { "Kadi " + cle, "2 Fanta " + cle }, textes.Take(2));
        Assert.Contains(CaisseOutils.Francs(1200), textes);
        Assert.Equal(CaisseOutils.Francs(1200), Appli.Element<Label>(page, "LblTotal").Text);

        var id = ((CreditClient)ligne.BindingContext).CommandeId;
        Bouton(ligne, "Payé").SendClicked();
        // "Payé" opens a choice of payment mode. Choosing Espèces settles the credit with
        // ModeReglement especes and takes it off the list.
        Dialogues.Repondre(page, "Espèces");
        Assert.Empty(liste.Children);
        Assert.Equal(CaisseOutils.Francs(0), Appli.Element<Label>(page, "LblTotal").Text);
        Assert.Equal("especes", Sql("SELECT ModeReglement FROM Commandes WHERE Id = @id AND CreditRegle = 1", ("@id", id)));
    }

    [Fact]
    public void LEncaissementVeutUnServeurEtUnTicketEtLAnnulationNeRendLeStockQuUneFois()
    {
        var cle = Guid.NewGuid().ToString("N")[..8];
        long eau = Produit("Eau " + cle, 300, 3600, 12, 10);
        var produit = CaisseService.Produits().Single(p => p.Id == eau);
        CaisseService.Deconnecter();
        var ligne = new LigneTicket { Produit = produit, PrixUnitaire = 300, Quantite = 2 };
        // No one is signed in, so Encaisser refuses the sale.
        Assert.Throws<InvalidOperationException>(() => CaisseService.Encaisser([ligne], "especes", null));

        CaisseService.AjouterMembre("Ida " + cle, "4545", "serveur");
        var ida = CaisseService.Equipe().Single(m => m.Nom == "Ida " + cle);
        Assert.True(CaisseService.Connecter(ida, "4545"));
        // A line with zero quantity is refused even with a waiter signed in.
        Assert.Throws<InvalidOperationException>(() => CaisseService.Encaisser(
            [new LigneTicket { Produit = produit, PrixUnitaire = 300, Quantite = 0 }], "especes", null));
        long id = CaisseService.Encaisser([ligne], "credit", "Moussa " + cle);
        CaisseService.Annuler(id, "Test");
        // A second cancellation returns nothing more: 10 − 2 + 2 stays 10, not 12. The cancelled
        // credit also leaves CreditsEnCours.
        CaisseService.Annuler(id, "Test");
        Assert.Equal(10.0, Convert.ToDouble(Sql("SELECT StockInitial FROM Produits WHERE Id = @id", ("@id", eau))));
        Assert.DoesNotContain(CaisseService.CreditsEnCours(), c => c.CommandeId == id);

        // A member taken off the team is signed out and can no longer sign in.
        CaisseService.DesactiverMembre(ida.Id);
        Assert.Null(CaisseService.ServeurConnecte);
        Assert.False(CaisseService.Connecter(ida, "4545"));
        // A deactivated member keeps the name, so adding it again returns null.
        Assert.Null(CaisseService.AjouterMembre("Ida " + cle, "4545", "serveur"));
    }

    // ------------------------------ helpers ------------------------------

    private static void Ajouter(EquipePage page, string nom, string pin)
    {
        // Fills the name and PIN and clicks Ajouter. Any PIN prompt that follows is left for the
        // caller to answer.
        Appli.Element<Entry>(page, "TxtNom").Text = nom;
        Appli.Element<Entry>(page, "TxtPin").Text = pin;
        Bouton(page, "Ajouter").SendClicked();
    }

    private static View Membre(EquipePage page, string nom)
        => Appli.Element<VerticalStackLayout>(page, "ListeMembres").Children.Cast<View>()
            .Single(v => ((MembreEquipe)v.BindingContext).Nom == nom);

    /// <summary>Sells through the till as the given waiter: one order per (bottles, mode, client).</summary>
    private static void Vendre(string serveur, long produitId, params (int Quantite, string Mode, string? Client)[] commandes)
    {
        // Every waiter gets the same PIN so the helper can sign it in. Each tuple becomes one
        // order at the product's sale price, and the waiter is signed out afterwards.
        CaisseService.AjouterMembre(serveur, "6262", "serveur");
        CaisseService.Connecter(CaisseService.Equipe().Single(m => m.Nom == serveur), "6262");
        var produit = CaisseService.Produits().Single(p => p.Id == produitId);
        foreach (var (quantite, mode, client) in commandes)
            CaisseService.Encaisser([new LigneTicket { Produit = produit, PrixUnitaire = produit.PrixVente, Quantite = quantite }], mode, client);
        CaisseService.Deconnecter();
    }

    private static View Carte(CollectionView liste, long id)
    {
        // Single throws if the id is not among the products the page listed.
        var carte = (View)liste.ItemTemplate.CreateContent();
        carte.BindingContext = ((IEnumerable<ProduitCaisse>)liste.ItemsSource).Single(p => p.Id == id);
        return carte;
    }

    private static View Ligne(CaissePage page, LigneTicket ligne)
    {
        // Builds a ticket row from ListeTicket's template, so its "+" and "−" buttons act on the
        // given line.
        var vue = (View)Champ<CollectionView>(page, "ListeTicket").ItemTemplate.CreateContent();
        vue.BindingContext = ligne;
        return vue;
    }

    /// <summary>
    /// Layouts built in code hold real child views, so the row is found by reference to its bound
    /// item.
    /// </summary>
    private static View Ligne(Layout liste, object item) => liste.Children.Cast<View>().Single(v => v.BindingContext == item);

    /// <summary>A tap on a view's TapGestureRecognizer, as the platform sends it.</summary>
    private static void Toucher(View vue)
    {
        var tap = vue.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is not public, so it is invoked by reflection with the view as sender and no
        // parameter.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", Prive)!.Invoke(tap, [vue, null]);
    }

    /// <summary>
    /// Reads a named control or a private field such as _ticket from the page instance.
    /// </summary>
    private static T Champ<T>(object page, string nom) => (T)page.GetType().GetField(nom, Prive)!.GetValue(page)!;
}
