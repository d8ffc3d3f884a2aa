/*
 * Represents a cart line priced per bottle or per dose. It converts dose counts into bottle
 * fractions for stock and cost, and it raises change notifications when the quantity changes so
 * that bound subtotals refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BeltaZo.Models;

/// <summary>
/// Article du panier (bouteille ou dose).
/// </summary>
public class LigneTicket : INotifyPropertyChanged
{
    public ProduitCaisse Produit { get; set; } = new();

    /// <summary>"bouteille" ou "dose"</summary>
    public string Unite { get; set; } = "bouteille";

    public decimal PrixUnitaire { get; set; }

    public string Libelle =>
        Unite == "dose" ? $"{Produit.Nom} (dose)" : Produit.Nom;

    public string PrixUnitaireTexte => $"{PrixUnitaire:N0} F";

    /// <summary>
    /// With 20 doses per bottle, 3 doses give 0.15 bottle, rounded to four decimals. Bottle lines,
    /// and products without a dose count, use the quantity as it is.
    /// </summary>
    public decimal QuantiteStock =>
        Unite == "dose" && Produit.DosesParBouteille > 0
            ? Math.Round(Quantite / (decimal)Produit.DosesParBouteille, 4)
            : Quantite;

    public decimal CoutAchat =>
        Math.Round(QuantiteStock * Produit.CoutBouteille, 2);

    private int _quantite;

    public int Quantite
    {
        get => _quantite;
        set
        {
            if (_quantite == value) return;
            _quantite = value;
            // The subtotal properties are computed and have no setters, so they are announced here
            // together with Quantite.
            Notifier();
            Notifier(nameof(SousTotal));
            Notifier(nameof(SousTotalTexte));
        }
    }

    public decimal SousTotal => PrixUnitaire * Quantite;

    public string SousTotalTexte => $"{SousTotal:N0} F";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notifier([CallerMemberName] string? nom = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
}
