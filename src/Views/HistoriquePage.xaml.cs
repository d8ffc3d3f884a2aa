/*
 * Each time the page appears, it reads the saved daily summaries from SQLite, newest date first,
 * and fills an observable collection bound to the list. When there are no rows, the list is hidden
 * and an empty-state message is shown. A button on a row opens the detail page for that row by
 * matching the row's id.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;
using BeltaZo.Data;

namespace BeltaZo.Views;

public partial class HistoriquePage : ContentPage
{
    /// <summary>
    /// The list is bound to this collection once, so reloads refill it in place instead of
    /// replacing it.
    /// </summary>
    public ObservableCollection<BilanItemModel> ListeBilans { get; set; } = new();

    public HistoriquePage()
    {
        InitializeComponent();
        // This runs after InitializeComponent, because the named list control exists only after
        // that call.
        listeBilans.ItemsSource = ListeBilans;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The data is reloaded on every appearance, so returning from the detail page shows
        // current rows.
        ChargerHistorique();
    }

    private void ChargerHistorique()
    {
        // The collection is cleared before the query, so a failed load leaves it empty and the
        // empty message appears.
        ListeBilans.Clear();
        try
        {
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            using var cmd = new SqliteCommand(
                @"SELECT Id, DateBilan, VenteTotale, Capital, Benefice,
                         SommeRecue, Ecart, StatutCaisse, Responsable
                  FROM BilansJournee ORDER BY DateBilan DESC", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A status "X" with responsible "Y" becomes "X · par Y". A null or blank
                // responsible adds nothing.
                string statut = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                if (!reader.IsDBNull(8) && !string.IsNullOrWhiteSpace(reader.GetString(8)))
                    statut += " · par " + reader.GetString(8);

                // NULL columns become an empty string or 0. Id is stored as text so it can be
                // compared with the button's string CommandParameter.
                ListeBilans.Add(new BilanItemModel
                {
                    Id = reader.IsDBNull(0) ? string.Empty : reader.GetInt32(0).ToString(),
                    DateBilan = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    VenteTotale = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2),
                    CapitalTotal = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3),
                    BeneficeTotal = reader.IsDBNull(4) ? 0 : reader.GetDecimal(4),
                    SommeRecue = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5),
                    EcartCaisse = reader.IsDBNull(6) ? 0 : reader.GetDecimal(6),
                    StatutCaisse = statut
                });
            }
        }
        catch (Exception ex)
        {
            DisplayAlert("Erreur", "Impossible de charger l'historique : " + ex.Message, "OK");
        }

        bool aDonnees = ListeBilans.Count > 0;
        listeBilans.IsVisible = aDonnees;
        MessageVide.IsVisible = !aDonnees;
    }

    private async void BtnConsulterBilan_Clicked(object? sender, EventArgs e)
    {
        // Only a string CommandParameter is handled. Any other sender or parameter does nothing.
        if (sender is Button btn && btn.CommandParameter is string id)
        {
            BilanItemModel? bilan = null;
            foreach (var b in ListeBilans)
            {
                // The first row with a matching id is used. If no row matches, the page does not
                // navigate.
                if (b.Id == id) { bilan = b; break; }
            }
            if (bilan != null)
            {
                await Navigation.PushAsync(new DetailBilanPage(bilan));
            }
        }
    }
}
