/*
 * Edits an existing product: the constructor fills the entries from the given ProduitModel and,
 * when the licence allows the bar till, loads that product's till options (photo, sale by the
 * dose) by its numeric Id. The photo buttons replace _photo and refresh the preview, and the dose
 * switch shows or hides the dose fields. The update button checks every entry first, then updates
 * the Produits row in SQLite, then saves the till options, then closes the page. Any input error
 * returns before the database is opened, so a bad entry leaves nothing half saved.
 */
using BeltaZo.Data;
using BeltaZo.Services;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Views;

public class ProduitModel
{
    /// <summary>
    /// Kept as text for the SQL update; the till options need it parsed as a long, and a
    /// non-numeric Id skips them both on load and on save.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Nom { get; set; } = string.Empty;
    public decimal PrixVente { get; set; }
    public decimal PrixAchatCasier { get; set; }
    public int TypeCasier { get; set; }
    public decimal StockInitial { get; set; }
    public int EstSynchronise { get; set; }
    public int EstSupprime { get; set; }
    public string DateModification { get; set; } = string.Empty;

    /// <summary>Libellé lisible du type de casier d'achat.</summary>
    public string FormatCasierTexte =>
        TypeCasier <= 0 ? "Vente à l'unité" : $"Casier d'achat : {PrixAchatCasier:N0} F ({TypeCasier} btls)";
}

public partial class ModifierProduitPage : ContentPage
{
    /// <summary>
    /// Reference to the product passed in; its fields are read to fill the form but are not updated
    /// after the save.
    /// </summary>
    private ProduitModel _produitSelectionne;
    /// <summary>
    /// Photo name as returned by PhotoProduit or stored in ImagePath, resolved to a full path
    /// through CheminComplet before display.
    /// </summary>
    private string _photo = string.Empty;

    public ModifierProduitPage(ProduitModel produit)
    {
        InitializeComponent();
        _produitSelectionne = produit;

        txtNom.Text = _produitSelectionne.Nom;
        // Formatted with the current culture, which is also the culture BtnMettreAJour_Click uses
        // to parse it back.
        txtPrixVente.Text = _produitSelectionne.PrixVente.ToString();
        txtPrixAchatCasier.Text = _produitSelectionne.PrixAchatCasier.ToString();
        txtTypeCasier.Text = _produitSelectionne.TypeCasier.ToString();

        // La caisse du bar n'apparait que si la licence la permet.
        ZoneBar.IsVisible = LicenceService.StatutActuel().PeutUtiliserCaisse;
        if (ZoneBar.IsVisible)
        {
            // With a non-numeric Id the till zone stays visible but its controls keep their
            // defaults.
            if (long.TryParse(_produitSelectionne.Id, out long idProduit))
            {
                // Initialiser is called before the first LireOptions.
                CaisseService.Initialiser();
                var options = CaisseService.LireOptions(idProduit);
                _photo = options.ImagePath;
                SwitchDose.IsToggled = options.VenteDose;
                // Dose fields follow the switch state, as SwitchDose_Toggled keeps them
                // afterwards.
                ZoneDose.IsVisible = options.VenteDose;
                // A zero value leaves the entry empty instead of showing 0.
                if (options.DosesParBouteille > 0)
                {
                    EntDoses.Text = options.DosesParBouteille.ToString();
                }
                if (options.PrixDose > 0)
                {
                    // The "0.##" format drops trailing zeros, so 250.00 displays as "250" and a
                    // fractional price such as 250.50 keeps its decimals.
                    EntPrixDose.Text = options.PrixDose.ToString("0.##");
                }
                AfficherPhoto();
            }
        }
    }

    // ---- Photo du produit ----

    private async void BtnPhotoCamera_Clicked(object sender, EventArgs e) => await ChoisirPhotoAsync(true);
    private async void BtnPhotoGalerie_Clicked(object sender, EventArgs e) => await ChoisirPhotoAsync(false);

    /// <summary>
    /// The camera button passes true and the gallery button passes false; a null path leaves the
    /// current photo unchanged, and any exception is shown in an alert instead of escaping the
    /// async void handler.
    /// </summary>
    private async Task ChoisirPhotoAsync(bool appareilPhoto)
    {
        try
        {
            string? chemin = await PhotoProduit.ObtenirAsync(appareilPhoto);
            if (chemin == null)
            {
                return;
            }

            _photo = chemin;
            AfficherPhoto();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Photo", "Impossible d'obtenir la photo : " + ex.Message, "OK");
        }
    }

    private void AfficherPhoto()
    {
        string? chemin = PhotoProduit.CheminComplet(_photo);
        ImgPhoto.Source = chemin != null ? ImageSource.FromFile(chemin) : null;
        ImgPhoto.IsVisible = chemin != null;
        LblSansPhoto.IsVisible = chemin == null;
        // A photo sits on black; without one the frame uses the app's "Fond" resource when it is a
        // Color, otherwise a fixed fallback colour.
        CadrePhoto.BackgroundColor = chemin == null
            ? (Application.Current?.Resources.TryGetValue("Fond", out var fond) == true && fond is Color f ? f : Color.FromArgb("#F4F6F8"))
            : Colors.Black;
    }

    // ---- Vente à la dose ----

    private void SwitchDose_Toggled(object sender, ToggledEventArgs e)
    {
        ZoneDose.IsVisible = e.Value;
    }

    /// <summary>Lit les options du formulaire caisse. Retourne le message d'erreur, ou null.</summary>
    private string? LireOptionsBar(out CaisseService.OptionsBar options)
    {
        // The photo and switch state are always carried; doses and dose price keep their defaults
        // when sale by the dose is off.
        options = new CaisseService.OptionsBar { ImagePath = _photo, VenteDose = SwitchDose.IsToggled };
        if (!options.VenteDose)
        {
            return null;
        }
        // "17" is accepted, while "0", "-2" or "abc" return the message.
        if (!int.TryParse(EntDoses.Text?.Trim(), out int doses) || doses < 1)
        {
            return "Indiquez le nombre de doses par bouteille (ex : 17).";
        }
        // Dots become commas before parsing as fr-FR, so "250.5" and "250,5" both give 250.5; a
        // zero or negative price is rejected.
        if (!decimal.TryParse((EntPrixDose.Text?.Trim() ?? "").Replace(".", ","),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out decimal prixDose) || prixDose <= 0)
        {
            return "Indiquez le prix d'une dose.";
        }
        options.DosesParBouteille = doses;
        options.PrixDose = prixDose;
        return null;
    }

    private async void BtnMettreAJour_Click(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtNom.Text) ||
            string.IsNullOrWhiteSpace(txtPrixVente.Text) ||
            string.IsNullOrWhiteSpace(txtPrixAchatCasier.Text) ||
            string.IsNullOrWhiteSpace(txtTypeCasier.Text))
        {
            await DisplayAlert("Erreur", "Veuillez remplir tous les champs.", "OK");
            return;
        }

        // Unlike the dose price, these use the current culture with no dot replacement.
        if (!decimal.TryParse(txtPrixVente.Text, out decimal prixVente) ||
            !decimal.TryParse(txtPrixAchatCasier.Text, out decimal prixAchatCasier) ||
            !int.TryParse(txtTypeCasier.Text, out int typeCasier))
        {
            await DisplayAlert("Erreur", "Veuillez vérifier les valeurs numériques saisies (prix et taille du casier).", "OK");
            return;
        }

        CaisseService.OptionsBar options = new CaisseService.OptionsBar();
        // The till form is only read while its zone is shown; otherwise the default options are
        // never saved.
        if (ZoneBar.IsVisible)
        {
            string? erreur = LireOptionsBar(out options);
            if (erreur != null)
            {
                await DisplayAlert("Caisse du bar", erreur, "OK");
                return;
            }
        }

        // Only Nom, prices, TypeCasier and DateModification change; the other columns of the row
        // are left as they are.
        using (var connexion = DatabaseHelper.GetConnection())
        {
            connexion.Open();
            string updateQuery = @"
                    UPDATE Produits 
                    SET Nom = @Nom, 
                        PrixVente = @PrixVente, 
                        PrixAchatCasier = @PrixAchatCasier, 
                        TypeCasier = @TypeCasier, 
                        DateModification = @DateModification 
                    WHERE Id = @Id";

            using (var command = new SqliteCommand(updateQuery, connexion))
            {
                command.Parameters.AddWithValue("@Nom", txtNom.Text);
                command.Parameters.AddWithValue("@PrixVente", prixVente);
                command.Parameters.AddWithValue("@PrixAchatCasier", prixAchatCasier);
                command.Parameters.AddWithValue("@TypeCasier", typeCasier);
                // UTC time written as sortable text.
                command.Parameters.AddWithValue("@DateModification", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@Id", _produitSelectionne.Id);

                command.ExecuteNonQuery();
            }
        }

        // Enregistrement des options de la caisse du bar
        if (ZoneBar.IsVisible && long.TryParse(_produitSelectionne.Id, out long idProduit))
        {
            // Runs only after the SQL update has finished, so the till options are not saved when
            // that update throws.
            CaisseService.EnregistrerOptions(idProduit, options);
        }

        await DisplayAlert("Succès", "Produit mis à jour.", "OK");
        // Returns to the previous page once the alert is dismissed.
        await Navigation.PopAsync();
    }
}
