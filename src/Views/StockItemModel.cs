/*
 * Holds one stock item's quantity, crate size and sale price, and derives display text and total
 * value from them on each read.
 */
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BeltaZo.Views
{
    public class StockItemModel
    {
        public string Id { get; set; } = string.Empty;
        public string Nom { get; set; } = string.Empty;
        public decimal StockInitial { get; set; }
        public int TypeCasier { get; set; }
        public decimal PrixVente { get; set; }

        public string FormatCasierTexte => TypeCasier > 0 ? $"Casier de {TypeCasier} bouteilles" : "Vente à l'unité";
        public decimal ValeurTotaleStock => StockInitial * PrixVente;

        public string ConversionCasierTexte
        {
            get
            {
                // A crate size of zero or less means unit sale, so the quantity is shown as
                // pieces.
                if (TypeCasier <= 0) return $"{StockInitial:0.##} pcs";
                if (TypeCasier == 1) return $"{StockInitial:0.##} bouteille(s)";

                // For example, 27.5 with crates of 12 gives 2 full crates and a remainder of 3.5,
                // shown as "2 casier(s) + 3.5".
                int casiers = (int)(StockInitial / TypeCasier);
                decimal reste = Math.Round(StockInitial % TypeCasier, 2);

                if (casiers > 0 && reste > 0) return $"{casiers} casier(s) + {reste:0.##}";
                if (casiers > 0) return $"{casiers} casier(s)";
                return $"{reste:0.##} bouteille(s)";
            }
        }
    }
}
