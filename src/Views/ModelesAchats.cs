using BeltaZo.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BeltaZo.Views;

// Modèle avec calcul dynamique du total de la ligne
public class ProduitAchatModel : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Nom { get; set; } = string.Empty;
    public decimal PrixAchatCasier { get; set; }
    public int TypeCasier { get; set; }

    private int? _quantiteCasiersSaisie;
    public int? QuantiteCasiersSaisie
    {
        get => _quantiteCasiersSaisie;
        set
        {
            if (_quantiteCasiersSaisie != value)
            {
                _quantiteCasiersSaisie = value;
                OnPropertyChanged(nameof(QuantiteCasiersSaisie));
                // The total depends on this quantity, so bindings on it must be told to refresh
                // too.
                OnPropertyChanged(nameof(MontantTotalLigne)); // Met à jour instantanément le montant total
            }
        }
    }

    // Calcul automatique du total de la ligne
    public decimal MontantTotalLigne => (QuantiteCasiersSaisie ?? 0) * PrixAchatCasier;

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Plain display record with no change notification; its values are read as set.
/// </summary>
public class HistoriqueAchatModel
{
    public int Id { get; set; }
    public string DateHeureFormatee { get; set; } = string.Empty;
    public string Fournisseur { get; set; } = string.Empty;
    public string Acheteur { get; set; } = string.Empty;
    public decimal MontantTotalGlobal { get; set; }
}

/// <summary>
/// One stored line of a purchase, shown as read on the purchase detail page.
/// </summary>
public class DetailLigneModel
{
    public string ProduitNom { get; set; } = string.Empty;
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal MontantLigne { get; set; }
}
