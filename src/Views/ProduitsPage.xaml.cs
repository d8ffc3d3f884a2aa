/*
 * Lists the products from the local SQLite Produits table that are not flagged deleted, and
 * reloads them each time the page appears. ChargerProduits empties the shared ListeProduits
 * collection, refills it row by row, then shows either the list or an empty-state message. The
 * buttons open the add or edit pages, or flag a product deleted after confirmation and then
 * reload.
 */
using System;
using System.Collections.ObjectModel;
using BeltaZo.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;

namespace BeltaZo.Views;

public partial class ProduitsPage : ContentPage
{
    /// <summary>
    /// The list control is bound to this instance in the constructor, so reloads must clear and
    /// refill it rather than assign a new collection.
    /// </summary>
    public ObservableCollection<ProduitModel> ListeProduits { get; set; } = new();

    public ProduitsPage()
    {
        InitializeComponent();
        try { listeProduits.ItemsSource = ListeProduits; } catch { }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloading here makes edits made on the pushed add or edit pages appear when navigating
        // back.
        ChargerProduits();
    }

    private void ChargerProduits()
    {
        try
        {
            BeltaZo.Data.DatabaseHelper.InitializeDatabase();
            // Cleared first so repeated loads do not duplicate rows.
            ListeProduits.Clear();

            using var connection = BeltaZo.Data.DatabaseHelper.GetConnection();
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT Id, Nom, PrixVente, PrixAchatCasier, TypeCasier, StockInitial, DateModification, EstSynchronise, EstSupprime FROM Produits WHERE EstSupprime = 0 ORDER BY Nom ASC",
                connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL column becomes an empty string or zero instead of throwing, and Id is
                // read through GetValue so any stored type becomes text.
                ListeProduits.Add(new ProduitModel
                {
                    Id = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString() ?? string.Empty,
                    Nom = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    PrixVente = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2),
                    PrixAchatCasier = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                    TypeCasier = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                    StockInitial = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    DateModification = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                    EstSynchronise = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    EstSupprime = reader.IsDBNull(8) ? 0 : reader.GetInt32(8)
                });
            }

            // With zero rows, the list is hidden and MessageVide is shown.
            var possede = ListeProduits.Count > 0;
            listeProduits.IsVisible = possede;
            MessageVide.IsVisible = !possede;
        }
        catch (Exception ex)
        {
            DisplayAlert("Erreur", "Impossible de charger les produits : " + ex.Message, "OK");
        }
    }

    private async void BtnAjouterProduit_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new AjouterProduitPage());
    }

    private async void BtnModifierProduit_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is ProduitModel produit)
        {
            await Navigation.PushAsync(new ModifierProduitPage(produit));
        }
    }

    private async void BtnSupprimerProduit_Clicked(object sender, EventArgs e)
    {
        // The product id comes from CommandParameter, while the edit handler reads the whole model
        // from BindingContext.
        if (sender is Button button && button.CommandParameter is string produitId)
        {
            var confirmation = await DisplayAlert("Confirmation", "Voulez-vous vraiment supprimer ce produit ?", "Oui", "Non");

            if (!confirmation)
                return;

            using var connection = BeltaZo.Data.DatabaseHelper.GetConnection();
            connection.Open();

            // The row is kept and only flagged, and the SELECT in ChargerProduits filters it out
            // with EstSupprime = 0.
            using var command = new SqliteCommand(
                "UPDATE Produits SET EstSupprime = 1 WHERE Id = @Id",
                connection);

            command.Parameters.AddWithValue("@Id", produitId);
            command.ExecuteNonQuery();

            await DisplayAlert("Succès", "Produit supprimé avec succès.", "OK");
            ChargerProduits();
        }
    }
}
