/*
 * Describes a sellable product: its bottle price, optional dose pricing, purchase cost and stock
 * counted in bottles, plus the text and flags used for display.
 */
namespace BeltaZo.Models;

/// <summary>
/// Article vendable : soit avec une dose, soit uniquement une bouteille.
/// </summary>
public class ProduitCaisse
{
    public long Id { get; set; }

    public string Nom { get; set; } = string.Empty;

    public decimal PrixVente { get; set; }

    public bool VenteDose { get; set; }

    public int DosesParBouteille { get; set; }

    public decimal PrixDose { get; set; }

    public decimal CoutBouteille { get; set; }

    /// <summary>Quantité en bouteilles.</summary>
    public decimal Stock { get; set; }

    public string? CheminImage { get; set; }

    /// <summary>
    /// Dose selling applies only when it is enabled and both the dose count and the dose price are
    /// positive. SansDose is its exact opposite.
    /// </summary>
    public bool AvecDose => VenteDose && DosesParBouteille > 0 && PrixDose > 0;

    public bool SansDose => !AvecDose;

    public bool AvecImage => !string.IsNullOrEmpty(CheminImage);

    public bool SansImage => !AvecImage;

    public string Initiale =>
        string.IsNullOrWhiteSpace(Nom) ? "?" : Nom.Trim()[..1].ToUpperInvariant();

    public string PrixTexte => $"{PrixVente:N0} F";

    public string BoutonDose => $"Dose {PrixDose:N0}";

    public string BoutonBouteille => $"Btl {PrixVente:N0}";

    /// <summary>
    /// Whole stock is shown without decimals. Fractional stock, for example 2.35, is shown with two
    /// decimals as "Stock : 2.35".
    /// </summary>
    public string StockTexte =>
        Stock == Math.Floor(Stock) ? $"Stock : {Stock:N0}" : $"Stock : {Stock:N2}";

    public bool StockBas => Stock <= 0;
}
