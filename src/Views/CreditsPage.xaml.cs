/*
 * Lists outstanding customer credits and lets the user settle one. Each appearance reloads the
 * list, total and count from CaisseService; settling a row asks for cash or mobile money, records
 * it, reloads, then starts a sync that is not awaited.
 */
using BeltaZo.Models;
using BeltaZo.Services;

namespace BeltaZo.Views;

public partial class CreditsPage : ContentPage
{
    public CreditsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Charger();
    }

    private void Charger()
    {
        try
        {
            var credits = CaisseService.CreditsEnCours();
            LblTotal.Text = CaisseOutils.Francs(credits.Sum(c => c.Montant));
            LblNombre.Text = $"{credits.Count} crédit(s) en cours";
            BindableLayout.SetItemsSource(ListeCredits, credits);
            LblAucun.IsVisible = credits.Count == 0;
        }
        catch (Exception ex)
        {
            DisplayAlert("Erreur", ex.Message, "OK");
        }
    }

    private async void BtnRegler_Clicked(object sender, EventArgs e)
    {
        // Each row's button inherits its CreditClient as BindingContext; any other context is
        // ignored.
        if ((sender as BindableObject)?.BindingContext is not CreditClient c)
            return;
        var mode = await DisplayActionSheet(
            $"{c.ClientNom} paie {c.MontantTexte} en :", "Annuler", null,
            new[] { "Espèces", "Mobile Money" });
        var code = mode switch
        {
            "Espèces" => "especes",
            "Mobile Money" => "mobile",
            _ => null
        };
        // Cancel or a dismissed sheet maps to null, so nothing is settled.
        if (code is null)
            return;
        CaisseService.ReglerCredit(c.CommandeId, code);
        Charger();
        _ = SyncService.SynchroniserAsync(false);
    }
}
