/*
 * Records crate purchases from a supplier and lists past purchases in a second tab. On each
 * appearance it reloads every non-deleted product as an entry line with an empty crate count and
 * reloads the purchase history, newest first. Each line's PropertyChanged is wired to
 * Ligne_PropertyChanged, which calls MettreAJourTotal so the order total and crate count labels
 * follow typing. Validation writes one Achats header, a stock increase and an AchatsDetails row
 * per entered product inside one transaction, then clears the inputs and reloads the history; a
 * history row's button opens DetailAchatPage with the purchase Id.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using BeltaZo.Data;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Views;
public partial class AchatsPage : ContentPage
{
    // Propriétés observables pour lier le binding de la page de réception
    public ObservableCollection<ProduitAchatModel> ListeProduitsAchats { get; set; } = new ObservableCollection<ProduitAchatModel>();
    public ObservableCollection<HistoriqueAchatModel> ListeHistoriqueAchats { get; set; } = new ObservableCollection<HistoriqueAchatModel>();

    /// <summary>
    /// Only a change of MontantTotalLigne triggers a recompute; other property notifications from a
    /// line are ignored.
    /// </summary>
    private void Ligne_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProduitAchatModel.MontantTotalLigne))
        {
            MettreAJourTotal();
        }
    }

    private void MettreAJourTotal()
    {
        // Every line is summed, not just the one that changed, and a null count adds 0; lines
        // worth 10000 with 2 crates and 8000 with 1 crate give a total of 18000 formatted with
        // group separators and « 3 casiers », while 0 or 1 crate uses the singular.
        decimal sousTotal = 0;
        int totalCasiers = 0;
        foreach (var item in ListeProduitsAchats)
        {
            sousTotal += item.MontantTotalLigne;
            totalCasiers += item.QuantiteCasiersSaisie ?? 0;
        }

        // Mise à jour via le nom déclaré dans le XAML
        LblTotalCommande.Text = $"{sousTotal:N0} F";
        LblNbCasiers.Text = totalCasiers <= 1 ? $"{totalCasiers} casier" : $"{totalCasiers} casiers";
    }

    public AchatsPage()
    {
        InitializeComponent();
        // The page is its own binding context, so the XAML can bind to ListeProduitsAchats and
        // ListeHistoriqueAchats.
        BindingContext = this;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ChargerProduitsPourAchat();
        ChargerHistoriqueAchats();
    }

    private void ChargerProduitsPourAchat()
    {
        try
        {
            DatabaseHelper.InitializeDatabase();
            // Clearing before reading means each appearance replaces the lines with fresh objects,
            // so counts typed but not saved are lost when the page reappears.
            ListeProduitsAchats.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Utilise PrixAchatCasier et TypeCasier
                using var cmd = new SqliteCommand(
                    "SELECT Id, Nom, PrixAchatCasier, TypeCasier FROM Produits WHERE EstSupprime = 0 ORDER BY Nom ASC;", conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Id is kept as text here and turned back into an int with Convert.ToInt32
                    // when stock is updated; NULL columns fall back to an empty name, a price of 0
                    // and a crate type of 0.
                    ListeProduitsAchats.Add(new ProduitAchatModel
                    {
                        Id = reader.IsDBNull(0) ? string.Empty : reader.GetInt32(0).ToString(),
                        Nom = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        PrixAchatCasier = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                        TypeCasier = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        QuantiteCasiersSaisie = null // Saisie initiale vierge pour l'achat en masse
                    });
                }
            }
            bool hasData = ListeProduitsAchats.Count > 0;

            // Branchement des événements de mise à jour dynamique individuelle
            foreach (var item in ListeProduitsAchats)
            {
                // Removing before adding leaves exactly one subscription per line even if the same
                // object is passed through here twice.
                item.PropertyChanged -= Ligne_PropertyChanged;
                item.PropertyChanged += Ligne_PropertyChanged;
            }

            // The ItemsSource is set to the same collection each time; it is the Clear and Add
            // calls above that refresh the list.
            listeAchatsProduits.ItemsSource = ListeProduitsAchats;
            MettreAJourTotal();

            // Affichage dynamique sécurisé
            listeAchatsProduits.IsVisible = hasData;
            MessageVide.IsVisible = !hasData;
        }
        catch (Exception ex)
        {
            DisplayAlert("Erreur", "Impossible de charger les produits : " + ex.Message, "OK");
        }
    }

    private void ChargerHistoriqueAchats()
    {
        try
        {
            DatabaseHelper.InitializeDatabase();
            ListeHistoriqueAchats.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                using var selectCmd = new SqliteCommand(
                    "SELECT Id, DateAchat, MontantTotal, Fournisseur, Acheteur FROM Achats ORDER BY Id DESC;", conn);
                using var reader = selectCmd.ExecuteReader();
                while (reader.Read())
                {
                    // DateAchat is read through the indexer as text because validation writes it
                    // as a preformatted string; a missing supplier or buyer shows as « Inconnu ».
                    ListeHistoriqueAchats.Add(new HistoriqueAchatModel
                    {
                        Id = reader.GetInt32(0),
                        DateHeureFormatee = reader.IsDBNull(1) ? string.Empty : reader[1]?.ToString() ?? string.Empty,
                        MontantTotalGlobal = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                        Fournisseur = reader.IsDBNull(3) ? "Inconnu" : reader.GetString(3),
                        Acheteur = reader.IsDBNull(4) ? "Inconnu" : reader.GetString(4)
                    });
                }
            }
            bool hasData = ListeHistoriqueAchats.Count > 0;
            listeHistoriqueAchats.ItemsSource = ListeHistoriqueAchats;
            listeHistoriqueAchats.IsVisible = hasData;
            MessageHistoriqueVide.IsVisible = !hasData;
        }
        catch (Exception ex)
        {
            DisplayAlert("Erreur", "Impossible de charger l'historique des achats : " + ex.Message, "OK");
        }
    }

    private void TabSaisie_Clicked(object sender, EventArgs e)
    {
        LayoutOngletSaisie.IsVisible = true;
        LayoutOngletHistorique.IsVisible = false;
        BtnTabSaisie.BackgroundColor = Color.FromArgb("#161C24"); // Petrole Actif
        BtnTabSaisie.TextColor = Colors.White;
        BtnTabHistorique.BackgroundColor = Colors.Transparent;
        BtnTabHistorique.TextColor = Color.FromArgb("#637381"); // Petrole Desactif
    }

    /// <summary>
    /// Switching to history also reloads it, so a purchase saved on the entry tab shows without
    /// leaving the page.
    /// </summary>
    private void TabHistorique_Clicked(object sender, EventArgs e)
    {
        LayoutOngletSaisie.IsVisible = false;
        LayoutOngletHistorique.IsVisible = true;
        BtnTabHistorique.BackgroundColor = Color.FromArgb("#161C24"); // Petrole Actif
        BtnTabHistorique.TextColor = Colors.White;
        BtnTabSaisie.BackgroundColor = Colors.Transparent;
        BtnTabSaisie.TextColor = Color.FromArgb("#637381"); // Petrole Desactif

        // Rafraîchir la liste automatiquement dès qu'on bascule sur l'historique
        ChargerHistoriqueAchats();
    }

    private async void BtnValiderAchat_Clicked(object sender, EventArgs e)
    {
        string fournisseur = TxtFournisseur.Text?.Trim() ?? string.Empty;
        string acheteur = TxtAcheteur.Text?.Trim() ?? string.Empty;

        // Only the supplier is required; an empty buyer is stored as « Gérant » further down.
        if (string.IsNullOrEmpty(fournisseur))
        {
            await DisplayAlert("Erreur", "Veuillez entrer le nom du dépôt ou du fournisseur.", "OK");
            return;
        }

        // Vérifier qu'au moins un produit a une quantité supérieure à 0 renseignée
        decimal totalCommandeGlobale = 0m;
        // Only lines with a positive count enter the total and the check; GetValueOrDefault turns
        // a null count into 0, so blank lines are skipped.
        bool auMoinsUnProduitSaisi = false;
        foreach (var item in ListeProduitsAchats)
        {
            if (item.QuantiteCasiersSaisie.GetValueOrDefault() > 0)
            {
                totalCommandeGlobale += item.MontantTotalLigne;
                auMoinsUnProduitSaisi = true;
            }
        }

        if (!auMoinsUnProduitSaisi)
        {
            await DisplayAlert("Erreur", "Veuillez saisir au moins une quantité de casiers pour un produit.", "OK");
            return;
        }

        try
        {
            DatabaseHelper.InitializeDatabase();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The header, stock updates and detail lines commit together or not at all.
                using var transaction = conn.BeginTransaction();

                // The date comes from the picker and the time from the clock at save, giving text
                // of the form dd/MM/yyyy à HH:mm.
                string dateStr = $"{datePickerAchat.Date:dd/MM/yyyy} à {DateTime.Now:HH:mm}";

                // 1. Créer l'en-tête de la commande (Table Achats)
                using var cmdAchat = new SqliteCommand(
                    @"INSERT INTO Achats (DateAchat, MontantTotal, Fournisseur, Acheteur) 
                          VALUES (@dateAchat, @montantTotal, @fournisseur, @acheteur);", conn, transaction);
                cmdAchat.Parameters.AddWithValue("@dateAchat", dateStr);
                cmdAchat.Parameters.AddWithValue("@montantTotal", totalCommandeGlobale);
                cmdAchat.Parameters.AddWithValue("@fournisseur", fournisseur);
                cmdAchat.Parameters.AddWithValue("@acheteur", string.IsNullOrEmpty(acheteur) ? "Gérant" : acheteur);
                cmdAchat.ExecuteNonQuery();

                // 2. Récupérer l'ID auto-généré
                using var lastIdCmd = new SqliteCommand("SELECT last_insert_rowid();", conn, transaction);
                // last_insert_rowid is tracked per connection, so reading it on the same
                // connection right after the insert yields the new header's Id; SQLite returns it
                // as a 64-bit integer, hence the cast to long.
                long insertedAchatId = (long)lastIdCmd.ExecuteScalar();

                // 3. Boucler sur chaque article saisi pour l'insérer dans la table détail (AchatsDetails)
                foreach (var item in ListeProduitsAchats)
                {
                    int casiers = item.QuantiteCasiersSaisie ?? 0;
                    if (casiers > 0)
                    {
                        // Mise à jour du Stock Initial ET du Stock Actuel
                        int unitsPerCase = item.TypeCasier > 0 ? item.TypeCasier : 1;
                        // Stock is counted in pieces, crates times units per crate, with a
                        // TypeCasier of 0 or less treated as 1; 3 crates of type 12 add 36.
                        decimal totalQuantitePieces = casiers * unitsPerCase;

                        // Both StockInitial and StockActuel grow by the same amount, and COALESCE
                        // lets a NULL stock start from 0.
                        using var cmdUpdateStock = new SqliteCommand(
                            "UPDATE Produits SET StockInitial = COALESCE(StockInitial, 0) + @qte, StockActuel = COALESCE(StockActuel, 0) + @qte WHERE Id = @id;", conn, transaction);
                        cmdUpdateStock.Parameters.AddWithValue("@qte", totalQuantitePieces);
                        cmdUpdateStock.Parameters.AddWithValue("@id", Convert.ToInt32(item.Id));
                        cmdUpdateStock.ExecuteNonQuery();

                        // The detail row keeps the count in crates and the crate price, not
                        // pieces, and copies the product name rather than its Id.
                        using var cmdAchatDetail = new SqliteCommand(
                                    @"INSERT INTO AchatsDetails (AchatId, ProduitNom, Quantite, PrixUnitaire, MontantLigne) 
                                     VALUES (@achatId, @nom, @qte, @prix, @montant);", conn, transaction);
                        cmdAchatDetail.Parameters.AddWithValue("@achatId", insertedAchatId);
                        cmdAchatDetail.Parameters.AddWithValue("@nom", item.Nom);
                        cmdAchatDetail.Parameters.AddWithValue("@qte", casiers);
                        cmdAchatDetail.Parameters.AddWithValue("@prix", item.PrixAchatCasier);
                        cmdAchatDetail.Parameters.AddWithValue("@montant", item.MontantTotalLigne);
                        cmdAchatDetail.ExecuteNonQuery();
                    }
                }
                // Commit comes only after every line is written; an exception before it disposes
                // the transaction uncommitted, so no part of this purchase is kept.
                transaction.Commit();
            }
            await DisplayAlert("Succès", "Commande globale et détails enregistrés avec succès !", "OK");

            // Vider les champs de saisie
            TxtFournisseur.Text = string.Empty;
            TxtAcheteur.Text = string.Empty;
            // Products are not reloaded after saving; only the counts on the existing lines are
            // cleared, keeping their handlers attached.
            foreach (var item in ListeProduitsAchats)
            {
                item.QuantiteCasiersSaisie = null;
            }

            // Rafraîchir directement la liste de l'historique
            ChargerHistoriqueAchats();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Erreur", "Impossible d'enregistrer l'achat : " + ex.Message, "OK");
        }
    }

    private async void BtnConsulterDetailAchat_Clicked(object sender, EventArgs e)
    {
        // Acts only when the tapped button's CommandParameter is a boxed int; null or any other
        // type does nothing.
        if (sender is Button b && b.CommandParameter is int achatId)
        {
            await Navigation.PushAsync(new DetailAchatPage(achatId));
        }
    }
}
