/*
 * Models one product's row in a stock count. Setting the typed physical stock runs
 * CalculerAutomatique, which takes the sold quantity as StockInitial minus the count, floored at
 * zero, and values it at PrixVente. Each result raises its own change notification, so bound views
 * refresh.
 */
using System.ComponentModel;

namespace BeltaZo.Views;

public class ProduitInventaireItem : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Nom { get; set; } = string.Empty;
    public decimal PrixVente { get; set; }
    public decimal PrixAchatUnitaire { get; set; }

    private string _stockPhysiqueSaisi;
    private decimal _quantiteVendueAuto;
    private decimal _montantVenduAuto;
    public decimal StockInitial { get; set; }

    public string StockPhysiqueSaisi
    {
        get => _stockPhysiqueSaisi;
        set
        {
            if (_stockPhysiqueSaisi != value)
            {
                _stockPhysiqueSaisi = value;
                OnPropertyChanged(nameof(StockPhysiqueSaisi));
                // StockInitial and PrixVente must be set before the count is typed, because
                // changing them later does not recompute anything.
                CalculerAutomatique();
            }
        }
    }

    public decimal QuantiteVendueAuto
    {
        get => _quantiteVendueAuto;
        set { _quantiteVendueAuto = value; OnPropertyChanged(nameof(QuantiteVendueAuto)); }
    }

    public decimal MontantVenduAuto
    {
        get => _montantVenduAuto;
        set { _montantVenduAuto = value; OnPropertyChanged(nameof(MontantVenduAuto)); }
    }

    private void CalculerAutomatique()
    {
        // Dots become commas and the text is parsed with French rules, so "2.5" and "2,5" both
        // give 2.5. Blank or unreadable text resets both results to zero. Example: StockInitial
        // 24, a count of 20 and PrixVente 1000 give 4 sold and 4000.
        if (!string.IsNullOrWhiteSpace(StockPhysiqueSaisi) &&
            decimal.TryParse(StockPhysiqueSaisi.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out decimal physique))
        {
            decimal venduCalcule = StockInitial - physique;
            QuantiteVendueAuto = venduCalcule > 0 ? venduCalcule : 0;
            MontantVenduAuto = QuantiteVendueAuto * PrixVente;
        }
        else
        {
            QuantiteVendueAuto = 0;
            MontantVenduAuto = 0;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
