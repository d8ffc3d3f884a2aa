/*
 * Tests the settings page, the remote-tracking page, the till's sync documents and the photo
 * helpers, each driving real pages and services through the Appli harness. Fichier creates
 * uniquely named image files in PhotoProduit.Dossier for the logo and photo tests. The tracking
 * tests run with no licence and no internet and check the messages shown. The till test inserts
 * orders straight into the database with Sql and reads back the JSON documents built from them.
 */
using System.Text.Json;
using BeltaZo.Hote;
using BeltaZo.Services;
using BeltaZo.Views;
using Microsoft.Maui.Controls.Internals;
using static BeltaZo.Tests.Appli;

namespace BeltaZo.Tests;

/// <summary>Settings, remote tracking, the till's sync documents and photos (jobs 15, 16, 17, 18).</summary>
public class ParametresSuiviTests
{
    /// <summary>
    /// Writes a file of taille bytes counting up from zero (cast to byte, so values wrap past 255)
    /// under a fresh GUID name, and returns only the name, as the services store names and not
    /// paths.
    /// </summary>
    private static string Fichier(string extension, int taille = 8)
    {
        string nom = $"{Guid.NewGuid():N}.{extension}";
        File.WriteAllBytes(Path.Combine(PhotoProduit.Dossier, nom), Enumerable.Range(0, taille).Select(i => (byte)i).ToArray());
        return nom;
    }

    [Fact]
    public void LesParametresRefusentUnNomVideEnregistrentEtGerentLeLogo()
    {
        var page = Appli.Afficher(new ParametresPage());
        var nom = Appli.Element<Entry>(page, "TxtNom");
        var confirmation = Appli.Element<Label>(page, "LblConfirmation");
        // A name of only spaces must be refused like an empty one, so the check trims before
        // testing.
        nom.Text = "   ";
        Bouton(page, "Enregistrer").SendClicked();
        var alerte = Assert.IsType<AlertArguments>(Dialogues.EnAttente(page));
        Assert.Equal("Indiquez le nom du maquis ou du bar.", alerte.Message);
        // The alert must be answered before the page carries on; the confirmation label stays
        // hidden because nothing was saved.
        Dialogues.Repondre(page, true);
        Assert.False(confirmation.IsVisible);

        // Every field is padded with spaces so the stored tuple below proves each one is trimmed
        // on save.
        nom.Text = " Bar Kotibé ";
        Appli.Element<Entry>(page, "TxtAdresse").Text = " Cocody, Abidjan ";
        Appli.Element<Entry>(page, "TxtTelephone").Text = " 07 07 07 07 ";
        Appli.Element<Entry>(page, "TxtMessage").Text = " Merci et à bientôt ! ";
        Bouton(page, "Enregistrer").SendClicked();
        Assert.True(confirmation.IsVisible);
        Assert.Contains("Paramètres enregistrés.", Demarrage.Textes(page));
        var infos = EtablissementService.Lire();
        Assert.Equal(("Bar Kotibé", "Cocody, Abidjan", "07 07 07 07", "Merci et à bientôt !"),
            (infos.Nom, infos.Adresse, infos.Telephone, infos.MessageTicket));

        // A logo saved in the image folder shows on the next visit; no camera here, and the
        // gallery picks nothing.
        string logo = Fichier("png");
        EtablissementService.Enregistrer(new InfosEtablissement { Nom = infos.Nom, Logo = logo });
        // The page is shown again so it reloads the settings holding the new logo.
        page = Appli.Afficher(new ParametresPage());
        var image = Appli.Element<Image>(page, "ImgLogo");
        Assert.True(image.IsVisible && Appli.Element<Button>(page, "BtnLogoRetirer").IsVisible);
        Assert.Equal(Path.Combine(PhotoProduit.Dossier, logo), ((FileImageSource)image.Source).File);
        // The camera button is hidden in this environment, and choosing from the gallery returns
        // nothing, so the image must stay the same.
        Assert.False(Appli.Element<Button>(page, "BtnLogoPhoto").IsVisible);
        Bouton(page, "Choisir une image").SendClicked();
        Assert.True(image.IsVisible);
        Assert.Equal(Path.Combine(PhotoProduit.Dossier, logo), ((FileImageSource)image.Source).File);

        Appli.Element<Button>(page, "BtnLogoRetirer").SendClicked();
        Assert.False(image.IsVisible || Appli.Element<Button>(page, "BtnLogoRetirer").IsVisible);
        // With no logo, the page shows the first letter of the saved name, "B" from "Bar Kotibé".
        Assert.Equal("B", Appli.Element<Label>(page, "LblInitiale").Text);
        Assert.Equal(logo, EtablissementService.Lire().Logo);    // kept until saved
        Bouton(page, "Enregistrer").SendClicked();
        // Saving after removal empties the stored logo and deletes its file, so CheminComplet then
        // finds nothing.
        Assert.Equal("", EtablissementService.Lire().Logo);
        Assert.Null(PhotoProduit.CheminComplet(logo));
    }

    [Fact]
    public void LeSuiviSansLicenceNiInternetLeDit()
    {
        var page = Appli.Afficher(new SuiviPage());
        var textes = Demarrage.Textes(page).ToList();
        string adresse = SyncService.AdressePatron["https://".Length..];
        Assert.Contains($"Sur le téléphone, ouvrez {adresse}, puis saisissez le code affiché sur la tablette.", textes);
        Assert.Contains("Jamais", textes);
        Assert.Contains("HORS LIGNE", textes);
        Assert.Contains("État indisponible : connectez la tablette à internet.", textes);

        var message = Appli.Element<Label>(page, "LblMessage");
        Appli.Element<Button>(page, "BtnEnvoyer").SendClicked();
        // The send runs asynchronously, so the test waits for the button to be enabled again
        // before reading the message.
        Appli.Attendre(() => Appli.Element<Button>(page, "BtnEnvoyer").IsEnabled);
        Assert.Equal("Licence inactive.", message.Text);

        Appli.Element<Button>(page, "BtnCode").SendClicked();
        Assert.Equal("Clé de synchro absente : vérifiez d'abord la licence avec internet (menu Abonnement).", message.Text);
        // Without a sync key no code is generated, so the code frame stays hidden.
        Assert.False(Appli.Element<Border>(page, "CadreCode").IsVisible);

        Bouton(page, "Partager le lien").SendClicked();
        Assert.Contains(SyncService.AdressePatron, Plateforme.Partage.Textes[^1].Text);

        Bouton(page, "Déconnecter les téléphones").SendClicked();
        Assert.Equal("Déconnecter les téléphones", Assert.IsType<AlertArguments>(Dialogues.EnAttente(page)).Title);
        // After confirming, the disconnect fails for lack of internet, and the last-send label
        // still reads "Jamais".
        Dialogues.Repondre(page, true);
        Assert.Equal("Connectez la tablette à internet.", message.Text);
        Assert.Contains("Jamais", Demarrage.Textes(page));
    }

    [Fact]
    public void LeDernierEnvoiSeLitEnMinutesPuisEnHeuresPuisEnDate()
    {
        const string PrefDernierEnvoi = "DRARITEC_Sync_DernierEnvoi_v1";
        var ilYADeuxJours = DateTime.UtcNow.AddDays(-2);
        try
        {
            foreach (var (envoi, attendu) in new[] { (DateTime.UtcNow.AddSeconds(-20), "À l'instant"),
                (DateTime.UtcNow.AddMinutes(-5.5), "Il y a 5 min"), (DateTime.UtcNow.AddMinutes(-90), "Il y a 1 h"),
                (ilYADeuxJours, ilYADeuxJours.ToLocalTime().ToString("dd/MM HH:mm")) })
            {
                // The last-send time is stored as UTC ticks; each case writes it and opens a new
                // page so the label is recomputed. Twenty seconds reads as just now, 5.5 minutes
                // as 5 min and 90 minutes as 1 h, so parts are dropped and not rounded; two days
                // shows a local day/month date.
                Preferences.Default.Set(PrefDernierEnvoi, envoi.Ticks);
                Assert.Equal(attendu, Appli.Element<Label>(Appli.Afficher(new SuiviPage()), "LblDernierEnvoi").Text);
            }
        }
        finally { Preferences.Default.Remove(PrefDernierEnvoi); }
    }

    [Fact]
    public void LaCaisseDonneUnDocumentParJourEtCeluiDesCredits()
    {
        string client = "Client-" + Guid.NewGuid().ToString("N")[..8];
        // Each order gets a single line whose sale price equals the total and whose cost is cout;
        // only credit orders carry the client name.
        void Commande(string jour, double total, string mode, double cout, int annulee = 0)
            => Sql("INSERT INTO Commandes (DateHeure, ServeurNom, Total, ModePaiement, ClientNom, Annulee) VALUES (@d, 'Awa', @t, @m, @c, @a); " +
                   "INSERT INTO LignesCommande (CommandeId, ProduitNom, Quantite, PrixUnitaire, SousTotal, CoutAchat) VALUES (last_insert_rowid(), 'Flag', 1, @t, @t, @k);",
                   ("@d", jour + " 21:15:00"), ("@t", total), ("@m", mode), ("@c", mode == "credit" ? client : DBNull.Value), ("@a", annulee), ("@k", cout));
        Commande("2003-02-14", 1000, "especes", 400);
        Commande("2003-02-14", 2500, "mobile", 1000);
        Commande("2003-02-14", 1500, "credit", 600);
        Commande("2003-02-14", 9000, "especes", 3000, annulee: 1);
        Commande("2003-02-15", 700, "especes", 300);

        var documents = CaisseService.DocumentsPourSynchro();
        JsonElement Doc(string cle) => JsonDocument.Parse(documents[cle]).RootElement;
        decimal Montant(JsonElement e, string nom) => e.GetProperty(nom).GetDecimal();

        var jour = Doc("caisse-2003-02-14");
        // On the 14th the cancelled 9000 order is left out: total 1000+2500+1500=5000, and gross
        // margin (1000-400)+(2500-1000)+(1500-600)=3000, while it is still counted in nbAnnulees.
        Assert.Equal((5000m, 1000m, 2500m, 1500m, 3000m),
            (Montant(jour, "total"), Montant(jour, "especes"), Montant(jour, "mobile"), Montant(jour, "credit"), Montant(jour, "margeBrute")));
        Assert.Equal((3, 1), (jour.GetProperty("nbCommandes").GetInt32(), jour.GetProperty("nbAnnulees").GetInt32()));
        var lendemain = Doc("caisse-2003-02-15");
        // The 15th has one order: 700 total and 700-300=400 margin; no document is made for a day
        // with no orders.
        Assert.Equal((700m, 400m), (Montant(lendemain, "total"), Montant(lendemain, "margeBrute")));
        Assert.DoesNotContain("caisse-2003-02-16", documents.Keys);

        // The client name is unique to this run, so exactly one credit entry matches it, carrying
        // the 1500 credit order.
        var credit = Assert.Single(Doc("credits").GetProperty("clients").EnumerateArray(), c => c.GetProperty("client").GetString() == client);
        Assert.Equal(1500m, Montant(credit, "montant"));
    }

    [Fact]
    public void LesPhotosNeMenentQuADesFichiersPresentsEtLeLogoSortEnDataUri()
    {
        string photo = Fichier("jpg");
        // CheminComplet returns a path only when the file exists; empty and unknown names both
        // give null.
        Assert.Null(PhotoProduit.CheminComplet(""));
        Assert.Null(PhotoProduit.CheminComplet("absente.jpg"));
        Assert.Equal(Path.Combine(PhotoProduit.Dossier, photo), PhotoProduit.CheminComplet(photo));

        string nom = "Photo-" + Guid.NewGuid().ToString("N");
        long produit = Produit(nom, 500, 9000, 12, 10);
        CaisseService.EnregistrerOptions(produit, new CaisseService.OptionsBar { ImagePath = photo });
        Assert.Equal(Path.Combine(PhotoProduit.Dossier, photo), CaisseService.Produits().Single(p => p.Nom == nom).CheminImage);
        PhotoProduit.Supprimer(photo);
        // A product's image path is resolved against the disk each time, so deleting the file
        // turns it into null.
        Assert.Null(CaisseService.Produits().Single(p => p.Nom == nom).CheminImage);

        string logo = Fichier("png");
        EtablissementService.Enregistrer(new InfosEtablissement { Nom = "Chez Photo", Logo = logo });
        // The eight-byte PNG from Fichier is returned as a data URI with the image/png type.
        Assert.Equal("data:image/png;base64,AAECAwQFBgc=", EtablissementService.LogoBase64());
        EtablissementService.Enregistrer(new InfosEtablissement { Nom = "Chez Photo", Logo = Fichier("jpg", 150_001) });
        // A 150,001-byte logo gives null from LogoBase64, unlike the eight-byte one above.
        Assert.Null(EtablissementService.LogoBase64());
        Assert.False(File.Exists(Path.Combine(PhotoProduit.Dossier, logo)));   // the replaced logo is deleted
    }
}
