/*
 * Each time the page appears, it reloads the products not marked deleted from the Produits table,
 * sorted by name, into one observable collection bound once to the list view, then shows either
 * the list or an empty-state message.
 */
using BeltaZo.Data;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;

namespace BeltaZo.Views;

public partial class StockPage : ContentPage
{
    public ObservableCollection<StockItemModel> ListeStock { get; set; } = new();

    public StockPage()
    {
        InitializeComponent();
        // Binding once is enough because the collection object is never replaced; only its
        // contents change.
        listeStockProduits.ItemsSource = ListeStock;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ChargerStock();
    }

    private void ChargerStock()
    {
        // Clearing first keeps rows from piling up when the page appears again.
        ListeStock.Clear();

        using (var connexion = DatabaseHelper.GetConnection())
        {
            connexion.Open();

            string sql = "SELECT Id, Nom, StockInitial, TypeCasier, PrixVente FROM Produits WHERE EstSupprime = 0 ORDER BY Nom ASC";
            using var commande = new SqliteCommand(sql, connexion);
            using var reader = commande.ExecuteReader();

            while (reader.Read())
            {
                // The ordinal indexes read here must match the column order in the SELECT.
                ListeStock.Add(new StockItemModel
                {
                    Id = reader.GetString(0),
                    Nom = reader.GetString(1),
                    StockInitial = reader.GetDecimal(2),
                    TypeCasier = reader.GetInt32(3),
                    PrixVente = reader.GetDecimal(4)
                });
            }
        }

        bool vide = ListeStock.Count == 0;
        listeStockProduits.IsVisible = !vide;
        MessageVide.IsVisible = vide;
    }
}
