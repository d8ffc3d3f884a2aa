/*
 * Shows one archived month: the constructor copies the month's totals into labels, then
 * ChargerStatistiques sums every daily sales line per product for that month and fills
 * Statistiques, which the list displays. Products come out ordered by total amount sold, highest
 * first.
 */
using BeltaZo.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.Maui.Controls;

namespace BeltaZo.Views
{
    public partial class DetailMensuelPage : ContentPage
    {
        public ObservableCollection<ProduitMensuelStat> Statistiques { get; set; } = new();

        public DetailMensuelPage(BilanMensuelModel moisArchive)
        {
            InitializeComponent();
            BindingContext = this;

            LblMois.Text = $"Performances de {moisArchive.MoisAnnee}";
            // N0 prints the amount as a whole number with group separators, dropping any
            // fractional part.
            LblCaTotal.Text = $"{moisArchive.ChiffreAffaires:N0} FCFA";
            LblAchatsTotal.Text = $"{moisArchive.TotalAchats:N0} FCFA";
            LblCapitalTotal.Text = $"{moisArchive.TotalCapital:N0} FCFA";
            LblBeneficeTotal.Text = $"{moisArchive.TotalBenefice:N0} FCFA";

            ChargerStatistiques(moisArchive.CleTri);
        }

        private void ChargerStatistiques(string cleTri)
        {
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();

                using var cmd = new SqliteCommand(@"
                        SELECT L.NomProduit, SUM(L.QuantiteVendue), SUM(L.MontantVendu) 
                        FROM LignesBilanJournee L 
                        INNER JOIN BilansJournee B ON L.BilanId = B.Id 
                        WHERE B.DateBilan LIKE @CleTri 
                        GROUP BY L.NomProduit 
                        ORDER BY SUM(L.MontantVendu) DESC", conn);

                // The trailing % makes LIKE a prefix match, so every DateBilan starting with
                // CleTri counts toward the month.
                cmd.Parameters.AddWithValue("@CleTri", cleTri + "%");

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Null columns become "Inconnu" or 0, since reading a null directly would
                    // throw and end the load.
                    Statistiques.Add(new ProduitMensuelStat
                    {
                        NomProduit = reader.IsDBNull(0) ? "Inconnu" : reader.GetString(0),
                        QuantiteTotale = reader.IsDBNull(1) ? 0 : reader.GetDecimal(1),
                        MontantTotal = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2)
                    });
                }

                // Reached only if the query and every read succeed; otherwise the catch shows the
                // exception message in an alert.
                ListeStats.ItemsSource = Statistiques;
            }
            catch (Exception ex)
            {
                DisplayAlert("Erreur", "Impossible de charger les statistiques : " + ex.Message, "OK");
            }
        }
    }
}
