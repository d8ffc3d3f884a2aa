using BeltaZo.Data;
using BeltaZo.Services;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Views;

public partial class AjouterProduitPage : ContentPage
{
    /// <summary>Chemin de la photo en cours de choix (vide = pas de photo).</summary>
    private string _photo = string.Empty;

    public AjouterProduitPage()
    {
        InitializeComponent();
        // Zone spécifique au bar : uniquement si la caisse du bar est utilisable (Bar ou Pro).
        ZoneBar.IsVisible = LicenceService.StatutActuel().PeutUtiliserCaisse;
    }

    private async void BtnPhotoCamera_Clicked(object sender, EventArgs e) => await ChoisirPhotoAsync(appareilPhoto: true);
    private async void BtnPhotoGalerie_Clicked(object sender, EventArgs e) => await ChoisirPhotoAsync(appareilPhoto: false);

    private async Task ChoisirPhotoAsync(bool appareilPhoto)
    {
        try
        {
            // A null result means the user cancelled; the previous photo is kept.
            string? fichier = await PhotoProduit.ObtenirAsync(appareilPhoto);
            if (fichier == null) return;              // annulé par l'utilisateur
            _photo = fichier;
            AfficherPhoto();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Photo", "Impossible d'obtenir la photo : " + ex.Message, "OK");
        }
    }

    /// <summary>Montre la photo choisie, ou retombe sur le placeholder si aucune.</summary>
    private void AfficherPhoto()
    {
        var chemin = PhotoProduit.CheminComplet(_photo);
        ImgPhoto.Source = chemin == null ? null : ImageSource.FromFile(chemin);
        ImgPhoto.IsVisible = chemin != null;
        LblSansPhoto.IsVisible = chemin == null;
        // With no photo, the frame takes the "Fond" resource colour when it exists and is a Color,
        // else the fixed light grey.
        CadrePhoto.BackgroundColor = chemin == null
            ? (Application.Current?.Resources.TryGetValue("Fond", out var f) == true ? f as Color : null)
                ?? Color.FromArgb("#F4F6F8")
            : Colors.Black;
    }

    private void SwitchDose_Toggled(object sender, ToggledEventArgs e) => ZoneDose.IsVisible = e.Value;

    /// <summary>
    /// Lit les options bar saisies et les valide. Retourne un message d'erreur, ou
    /// null si tout va bien — sans rien enregistrer : la fiche produit n'est créée
    /// qu'ensuite, pour ne pas laisser un produit à moitié fait.
    /// </summary>
    private string? LireOptionsBar(out CaisseService.OptionsBar options)
    {
        // The photo path is carried even when dose selling is off, so a chosen photo is saved
        // alone.
        options = new CaisseService.OptionsBar { ImagePath = _photo, VenteDose = SwitchDose.IsToggled };

        if (!options.VenteDose) return null; // option désactivée : rien d'autre à contrôler
        if (!int.TryParse(EntDoses.Text?.Trim(), out int doses) || doses < 1)
            return "Indiquez le nombre de doses par bouteille (ex : 17).";
        // A dot is turned into a comma so both "1.5" and "1,5" parse under the fixed fr-FR
        // culture.
        if (!decimal.TryParse(EntPrixDose.Text?.Trim().Replace(".", ","), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out decimal prixDose) || prixDose <= 0)
            return "Indiquez le prix d'une dose.";

        options.DosesParBouteille = doses;
        options.PrixDose = prixDose;
        return null;
    }

    private async void BtnEnregistrer_Clicked(object sender, EventArgs e)
    {
        string nom = EntNom.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(nom))
        {
            await DisplayAlert("Erreur", "Veuillez entrer le nom du produit.", "OK");
            return;
        }

        // These three parse with the current culture, unlike the dose price, so a decimal
        // separator the culture does not use makes the parse fail or read a different number.
        if (!decimal.TryParse(EntPrixVente.Text, out decimal prixVente) ||
            !decimal.TryParse(EntPrixAchat.Text, out decimal prixAchat) ||
            !int.TryParse(EntTailleCasier.Text, out int tailleCasier))
        {
            await DisplayAlert("Erreur", "Veuillez vérifier les valeurs numériques saisies (prix et taille du casier).", "OK");
            return;
        }

        decimal stockInitial = 0;
        if (!string.IsNullOrEmpty(EntStockInitial.Text))
        {
            // Only an empty field means zero; a value that does not parse is refused.
            if (!decimal.TryParse(EntStockInitial.Text, out stockInitial))
            {
                await DisplayAlert("Erreur", "Veuillez vérifier le stock initial saisi.", "OK");
                return;
            }
        }

        // ==========================================================
        // 🛡️ SÉCURITÉ 1 : PROTECTION CONTRE LE PRIX EN COURS
        // Évite de mettre le prix unitaire dans la case de prix du casier complet
        // ==========================================================
        if (tailleCasier > 1 && prixAchat <= prixVente)
        {
            await DisplayAlert("Erreur de saisie", "Impossible ! Le prix d'achat du casier complet est trop bas.\n\nAvez-vous saisi le prix d'une seule bouteille au lieu du casier entier ?", "Je vais corriger");
            return;
        }

        // ==========================================================
        // 🛡️ SÉCURITÉ 2 : ALERTE SI BÉNÉFICE SUSPECT (ARRONDI OU ERREUR)
        // Si le coût d'une bouteille est inférieur à la moitié de son prix de vente
        // ==========================================================
        if (tailleCasier > 0 && (prixAchat / tailleCasier) < (prixVente / 2.0m))
        {
            bool confirme = await DisplayAlert("Alerte de rentabilité", 
                $"Votre bénéfice semble anormalement élevé.\n\nÊtes-vous absolument sûr que le casier complet de {tailleCasier} bouteilles ne vous coûte que {prixAchat} F au dépôt ?", 
                "Oui, c'est exact", "Non, je corrige");
            if (!confirme) return;
        }

        // Options bar (photo + vente à la dose) : lues ICI, avant d'écrire quoi
        // que ce soit — ainsi une erreur de saisie n'oblige pas à supprimer le
        // produit qu'on viendrait de créer.
        CaisseService.OptionsBar options = new();
        // When the zone is hidden, the options are never read and stay at their defaults, and
        // nothing is attached after the insert.
        if (ZoneBar.IsVisible && LireOptionsBar(out options) is string erreurOptions)
        {
            await DisplayAlert("Caisse du bar", erreurOptions, "OK");
            return;
        }

        try
        {
            // Ensures the tables exist before the insert on a first run.
            DatabaseHelper.InitializeDatabase();
            
            using (var connection = DatabaseHelper.GetConnection())
            {
                connection.Open();

                // A new product always starts not deleted.
                string sqlProduit = @"INSERT INTO Produits (Nom, PrixVente, PrixAchatCasier, TypeCasier, StockInitial, EstSupprime) 
                                     VALUES (@nom, @prixVente, @prixAchat, @tailleCasier, @stockInitial, 0);";
                    
                using (var command = new SqliteCommand(sqlProduit, connection))
                {
                    command.Parameters.AddWithValue("@nom", nom);
                    command.Parameters.AddWithValue("@prixVente", prixVente);
                    command.Parameters.AddWithValue("@prixAchat", prixAchat);
                    command.Parameters.AddWithValue("@tailleCasier", tailleCasier);
                    command.Parameters.AddWithValue("@stockInitial", stockInitial);
                    command.ExecuteNonQuery();
                }
            }

            // Options bar, seulement si la zone était affichée. La bouteille doit
            // exister dans la caisse AVANT d'y attacher ses options.
            if (ZoneBar.IsVisible)
            {
                CaisseService.Initialiser();
                // Relies on the product just inserted being the one returned as last added; the
                // insert and this lookup are not in one transaction.
                CaisseService.EnregistrerOptions(CaisseService.DernierProduitAjoute(), options);
            }

            await DisplayAlert("Succès", "Produit et stock initial enregistrés avec succès !", "OK");
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            // A failure in the options step also lands here after the product row was already
            // written, so the product can exist without its options.
            await DisplayAlert("Erreur", "Impossible d'enregistrer le produit : " + ex.Message, "OK");
        }
    }
}
