/*
 * Shows one saved daily balance in detail. The constructor fills the header labels from a
 * BilanItemModel, then loads that balance's product lines from the SQLite table LignesBilanJournee
 * into an observable collection that backs the list. Each list row is built in code by
 * CreerModeleLigne, which binds labels to LigneBilanAffichage properties. Styles and colours come
 * from Ressource, which looks in page resources first and then in application resources. The item
 * template and source are wired before any rows are added, so the list sees each Add through the
 * collection's change notifications.
 */
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using BeltaZo.Data;
using BeltaZo.Models;

namespace BeltaZo.Views
{
    /// <summary>
    /// One display row of the list, filled once from a database record. It has plain
    /// auto-properties with no change notification, so changing a value after the row is shown does
    /// not refresh its labels.
    /// </summary>
    public class LigneBilanAffichage
    {
        public string NomProduit { get; set; } = string.Empty;
        public decimal QuantiteVendue { get; set; }
        public decimal MontantVendu { get; set; }
        public decimal StockRestant { get; set; }
    }

    public partial class DetailBilanPage : ContentPage
    {
        /// <summary>
        /// Serves as the list's ItemsSource. ChargerLignesProduits clears it and refills it.
        /// </summary>
        public ObservableCollection<LigneBilanAffichage> LignesProduits { get; set; } = new ObservableCollection<LigneBilanAffichage>();

        public DetailBilanPage(BilanItemModel bilan)
        {
            InitializeComponent();

            // The list calls the factory for each row it builds, and each resulting view takes a
            // LigneBilanAffichage as its binding context.
            listeProduitsHistorique.ItemTemplate = new DataTemplate(CreerModeleLigne);
            listeProduitsHistorique.ItemsSource = LignesProduits;

            // Remplissage de la date
            LblDateBilan.Text = bilan.DateFormatee;

            // Remplissage des montants
            LblVenteTotale.Text = $"{bilan.VenteTotale:N0} F";
            LblCapital.Text = $"{bilan.CapitalTotal:N0} F";
            LblBenefice.Text = $"{bilan.BeneficeTotal:N0} F";
            LblSommeRecue.Text = $"{bilan.SommeRecue:N0} F";

            // N0 already prints a minus sign for negatives, so only positives get an explicit
            // plus: 1500 shows "+1,500 F" (the separator depends on culture), and -300 shows "-300
            // F". N0 also rounds, so 0.4 is not zero and shows "+0 F".
            LblEcart.Text = bilan.EcartCaisse == 0 ? "0 F" : bilan.EcartCaisse > 0 ? $"+{bilan.EcartCaisse:N0} F" : $"{bilan.EcartCaisse:N0} F";
            // Zero counts as a good result and is shown green, like a surplus. Only a shortfall is
            // red.
            LblEcart.TextColor = bilan.EcartCaisse >= 0 ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");

            ChargerLignesProduits(bilan.Id);
        }

        /// <summary>
        /// Clearing first means a second call replaces the rows instead of duplicating them. There
        /// is no ORDER BY, so rows appear in whatever order SQLite returns them.
        /// </summary>
        private void ChargerLignesProduits(string bilanId)
        {
            LignesProduits.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                using var cmd = new SqliteCommand("SELECT NomProduit, QuantiteVendue, MontantVendu, StockRestant FROM LignesBilanJournee WHERE BilanId = @BilanId", conn);
                // The balance id is bound as a parameter rather than spliced into the SQL text.
                cmd.Parameters.AddWithValue("@BilanId", bilanId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // The reader ordinals 0 to 3 must keep matching the column order of the SELECT
                    // above.
                    LignesProduits.Add(new LigneBilanAffichage
                    {
                        NomProduit = reader.GetString(0),
                        QuantiteVendue = reader.GetDecimal(1),
                        MontantVendu = reader.GetDecimal(2),
                        StockRestant = reader.GetDecimal(3)
                    });
                }
            }
        }

        // Modèle d'une ligne produit de la liste
        private View CreerModeleLigne()
        {
            var lblNom = new Label { Style = Ressource("TitreCarte") as Style };
            lblNom.SetBinding(Label.TextProperty, new Binding("NomProduit"));

            var lblRestant = new Label { Style = Ressource("TexteSecondaire") as Style, FontSize = 12 };
            // The bound value is formatted before display: a stock of 24 shows "Restant : 24
            // bouteilles".
            lblRestant.SetBinding(Label.TextProperty, new Binding("StockRestant", stringFormat: "Restant : {0:N0} bouteilles"));

            var infosProduit = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Spacing = 2 };
            infosProduit.Children.Add(lblNom);
            infosProduit.Children.Add(lblRestant);
            Grid.SetColumn(infosProduit, 0);

            var lblVendusTitre = new Label
            {
                Text = "Vendus",
                Style = Ressource("Etiquette") as Style,
                FontSize = 10,
                HorizontalTextAlignment = TextAlignment.Center
            };
            var lblVendus = new Label
            {
                Style = Ressource("ValeurTuile") as Style,
                TextColor = Ressource("Texte") as Color,
                HorizontalTextAlignment = TextAlignment.Center
            };
            lblVendus.SetBinding(Label.TextProperty, new Binding("QuantiteVendue", stringFormat: "{0:N0}"));

            var blocVendus = new VerticalStackLayout { Spacing = 1 };
            blocVendus.Children.Add(lblVendusTitre);
            blocVendus.Children.Add(lblVendus);

            var lblMontantTitre = new Label
            {
                Text = "Montant",
                Style = Ressource("Etiquette") as Style,
                FontSize = 10,
                HorizontalTextAlignment = TextAlignment.Center
            };
            var lblMontant = new Label
            {
                Style = Ressource("ValeurTuile") as Style,
                TextColor = Ressource("VertFonce") as Color,
                HorizontalTextAlignment = TextAlignment.Center
            };
            lblMontant.SetBinding(Label.TextProperty, new Binding("MontantVendu", stringFormat: "{0:N0} F"));

            var blocMontant = new VerticalStackLayout { Spacing = 1 };
            blocMontant.Children.Add(lblMontantTitre);
            blocMontant.Children.Add(lblMontant);

            var valeurs = new HorizontalStackLayout { Spacing = 18, VerticalOptions = LayoutOptions.Center };
            valeurs.Children.Add(blocVendus);
            valeurs.Children.Add(blocMontant);
            Grid.SetColumn(valeurs, 1);

            // The Star column gives the product name the leftover width, while the Auto column
            // sizes to the two value blocks.
            var grille = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };
            grille.Children.Add(infosProduit);
            grille.Children.Add(valeurs);

            return new Border
            {
                Style = Ressource("CarteListe") as Style,
                Content = grille
            };
        }

        /// <summary>
        /// When the key is missing from both dictionaries, or Application.Current is null, the
        /// value left by the failed TryGetValue is null. Callers cast with "as", so a missing key
        /// leaves the property unset instead of throwing.
        /// </summary>
        private object Ressource(string cle)
        {
            if (Resources.TryGetValue(cle, out var valeur))
                return valeur;
            Application.Current?.Resources.TryGetValue(cle, out valeur);
            return valeur;
        }
    }
    // Modèle pour l'affichage groupé des statistiques
    public class ProduitMensuelStat
    {
        /// <summary>
        /// Starting from an empty string means a new instance never has a null product name.
        /// </summary>
        public string NomProduit { get; set; } = string.Empty;
        public decimal QuantiteTotale { get; set; }
        public decimal MontantTotal { get; set; }
    }
}
