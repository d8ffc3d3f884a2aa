/*
 * Shows the cash summary for a chosen day: totals by payment type, a per-server breakdown and the
 * order list, all reloaded from CaisseService when the page appears or the date changes.
 * Cancelling an order needs a manager PIN, then reloads and starts a sync.
 */
using BeltaZo.Services;

namespace BeltaZo.Views;

public partial class VentesJourPage : ContentPage
{
    public VentesJourPage()
    {
        InitializeComponent();
        DateJour.Date = DateTime.Today;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Charger();
    }

    private void DateJour_DateSelected(object sender, DateChangedEventArgs e) => Charger();

    private void Charger()
    {
        try
        {
            // The picker date may be null, so it falls back to today.
            var jour = DateJour.Date ?? DateTime.Today;
            var commandes = CaisseService.CommandesDuJour(jour);
            var resume = CaisseService.Resume(commandes);
            var parServeur = CaisseService.ParServeur(commandes);

            LblTotal.Text = CaisseOutils.Francs(resume.Total);
            LblNombre.Text = $"{resume.NombreCommandes} commande(s)";
            LblEspeces.Text = CaisseOutils.Francs(resume.Especes);
            LblMobile.Text = CaisseOutils.Francs(resume.Mobile);
            LblCredit.Text = CaisseOutils.Francs(resume.Credit);

            BindableLayout.SetItemsSource(ListeServeurs, parServeur);
            LblAucunServeur.IsVisible = parServeur.Count == 0;

            BindableLayout.SetItemsSource(ListeCommandes, commandes);
            LblAucuneCommande.IsVisible = commandes.Count == 0;
        }
        catch (Exception ex)
        {
            // The alert is not awaited, so Charger stays synchronous.
            DisplayAlert("Erreur", ex.Message, "OK");
        }
    }

    private async void BtnAnnuler_Clicked(object sender, EventArgs e)
    {
        // The clicked control's binding context must be an order row; otherwise nothing happens.
        if (sender is not BindableObject obj || obj.BindingContext is not BeltaZo.Models.CommandeResume c)
            return;
        var gerant = await CaisseOutils.DemanderPinGerantAsync(this,
            $"Annuler la commande de {c.Heure} ({c.TotalTexte}) ?");
        // A null result leaves the order untouched.
        if (gerant is null) return;
        CaisseService.Annuler(c.Id, gerant);
        // Reloading after the cancellation keeps the totals and lists current.
        Charger();
        // The sync is neither awaited nor checked, so the handler returns without waiting for it.
        _ = SyncService.SynchroniserAsync(false);
    }
}
