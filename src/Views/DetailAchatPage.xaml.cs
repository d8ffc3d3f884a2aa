/*
 * Shows one purchase by id. It opens a SQLite connection, reads the header row from Achats into
 * three labels, then reads every matching AchatsDetails row into Details. Both queries share that
 * connection and the same id parameter, and the list is bound only after both succeed. Any
 * exception stops loading and shows an alert with its message.
 */
using BeltaZo.Data;
using BeltaZo;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;

namespace BeltaZo.Views;

public partial class DetailAchatPage : ContentPage
{
    /// <summary>
    /// Filled only by ChargerDetails; because it is observable, items added after binding would
    /// also appear in the list.
    /// </summary>
    public ObservableCollection<DetailLigneModel> Details { get; set; } = new();

    public DetailAchatPage(int achatId)
    {
        InitializeComponent();
        // Runs synchronously in the constructor, so the page is built only after both queries
        // finish.
        ChargerDetails(achatId);
    }

    private void ChargerDetails(int achatId)
    {
        try
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // 1. Récupérer les infos globales de la commande
                string queryGlobal = "SELECT DateAchat, Fournisseur, MontantTotal FROM Achats WHERE Id = @id";
                using (var cmd = new SqliteCommand(queryGlobal, conn))
                {
                    cmd.Parameters.AddWithValue("@id", achatId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first row is used; if no purchase has this id, the labels keep
                        // their XAML text while detail lines may still load.
                        if (reader.Read())
                        {
                            string dateTxt = reader.IsDBNull(0) ? "Date inconnue" : reader.GetString(0);
                            string fournisseur = reader.IsDBNull(1) ? "Inconnu" : reader.GetString(1);
                            decimal total = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);

                            LblDateHeure.Text = $"Commande du {dateTxt}";
                            LblFournisseur.Text = $"Fournisseur : {fournisseur}";
                            // N0 rounds to no decimals with culture group separators, e.g.
                            // 12500.75 shows as "12,501 FCFA" under en-US.
                            LblTotal.Text = $"{total:N0} FCFA"; // Format monétaire propre
                        }
                    }
                }

                // 2. Récupérer les lignes des produits associées
                string queryDetails = "SELECT ProduitNom, Quantite, PrixUnitaire, MontantLigne FROM AchatsDetails WHERE AchatId = @id";
                using (var cmd = new SqliteCommand(queryDetails, conn))
                {
                    cmd.Parameters.AddWithValue("@id", achatId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Null columns become defaults instead of throwing, so an incomplete
                            // row still appears.
                            Details.Add(new DetailLigneModel
                            {
                                ProduitNom = reader.IsDBNull(0) ? "Produit inconnu" : reader.GetString(0),
                                Quantite = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                PrixUnitaire = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                                MontantLigne = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3)
                            });
                        }
                    }
                }
            }

            // Lier la collection à la vue
            ListeDetails.ItemsSource = Details;
        }
        catch (Exception ex)
        {
            // On failure the ItemsSource assignment is skipped, so rows already added to Details
            // are not shown.
            DisplayAlert("Erreur", "Impossible de charger les détails : " + ex.Message, "OK");
        }
    }
}
