/*
 * Code-behind for a MAUI cash-register page that switches between a server login view and a sales
 * view, driven by CaisseService.ServeurConnecte. While no server is connected, AfficherEtat lists
 * the team, and a tapped member plus a correct PIN logs that member in through
 * CaisseService.Connecter. While connected, product taps build an observable ticket. Every change
 * to the ticket goes through CalculerTotal, which refreshes the total and turns the three payment
 * buttons on or off. Encaisser hands a copy of the ticket to CaisseService, clears it, reloads
 * products for updated stock and starts a sync without awaiting it.
 */
using System.Collections.ObjectModel;
using BeltaZo.Models;
using BeltaZo.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Text;

namespace BeltaZo.Views;

public partial class CaissePage : ContentPage
{
    /// <summary>
    /// Bound once in the constructor as ListeTicket's source and never replaced, so Add, Remove and
    /// Clear show up in the list directly.
    /// </summary>
    private readonly ObservableCollection<LigneTicket> _ticket = new();
    /// <summary>
    /// Full product list that FiltrerProduits narrows for display; it is reloaded after each sale.
    /// </summary>
    private List<ProduitCaisse> _produits = new();
    /// <summary>
    /// Member whose PIN card is open. Membre_Tapped sets it, and cancel or a successful login
    /// clears it; while it is null, BtnValiderPin does nothing.
    /// </summary>
    private MembreEquipe? _membreChoisi;

    public CaissePage()
    {
        InitializeComponent();
        ListeTicket.ItemsSource = _ticket;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Runs on every appearance. Any exception from initialising or loading ends in an
            // alert instead of leaving the page half built.
            CaisseService.Initialiser();
            _produits = CaisseService.Produits();
            FiltrerProduits();
            AfficherEtat();
        }
        catch (Exception ex)
        {
            // The alert task is discarded because OnAppearing is void and cannot await it.
            _ = DisplayAlert("Erreur", "Impossible d'ouvrir la caisse : " + ex.Message, "OK");
        }
    }

    // ----------------------------- Serveur -----------------------------

    private void AfficherEtat()
    {
        MembreEquipe? serveur = CaisseService.ServeurConnecte;
        // Exactly one of the two panels is visible at a time.
        PanneauCaisse.IsVisible = serveur != null;
        PanneauConnexion.IsVisible = serveur == null;

        if (serveur != null)
        {
            LblServeur.Text = serveur.Nom;
            return;
        }

        // The team is only loaded when nobody is connected. An empty team shows CarteAucunMembre
        // in place of the list, and the PIN card starts hidden.
        List<MembreEquipe> equipe = CaisseService.Equipe();
        BindableLayout.SetItemsSource(ListeEquipe, equipe);
        CarteAucunMembre.IsVisible = equipe.Count == 0;
        ListeEquipe.IsVisible = equipe.Count > 0;
        CartePin.IsVisible = false;
    }

    private void Membre_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is VisualElement v)
        {
            EffetClic.Pulser(v);   // micro-animation
        }
        // Takes the gesture's parameter first and falls back to the tapped element's binding
        // context.
        MembreEquipe? membre = e.Parameter as MembreEquipe
            ?? (sender as BindableObject)?.BindingContext as MembreEquipe;
        if (membre is null)
        {
            return;
        }
        _membreChoisi = membre;
        LblPinTitre.Text = "Code PIN de " + membre.Nom;
        LblPinErreur.IsVisible = false;
        TxtPin.Text = string.Empty;
        CartePin.IsVisible = true;
        TxtPin.Focus();
    }

    private void BtnAnnulerPin_Clicked(object sender, EventArgs e)
    {
        _membreChoisi = null;
        CartePin.IsVisible = false;
        TxtPin.Text = string.Empty;
    }

    private void BtnValiderPin_Clicked(object sender, EventArgs e)
    {
        if (_membreChoisi is null)
        {
            return;
        }
        // Null text becomes an empty string, so Connecter always receives a string.
        string pin = TxtPin.Text?.Trim() ?? string.Empty;
        if (!CaisseService.Connecter(_membreChoisi, pin))
        {
            LblPinErreur.Text = "Code PIN incorrect.";
            LblPinErreur.IsVisible = true;
            // A wrong PIN clears the field but keeps _membreChoisi, so the same member can retry.
            TxtPin.Text = string.Empty;
            return;
        }
        TxtPin.Text = string.Empty;
        TxtPin.Unfocus();
        _membreChoisi = null;
        // A newly logged-in server starts with an empty ticket and no message; AfficherEtat then
        // shows the sales panel.
        _ticket.Clear();
        CalculerTotal();
        Message(string.Empty, true);
        AfficherEtat();
    }

    private async void BtnChangerServeur_Clicked(object sender, EventArgs e)
    {
        bool vide = _ticket.Count == 0;
        // Short-circuits, so confirmation is only asked when the ticket has lines.
        if (vide || await DisplayAlert("Ticket en cours", "Le ticket en cours sera vidé. Changer de serveur ?",
                "Oui", "Non"))
        {
            _ticket.Clear();
            CalculerTotal();
            CaisseService.Deconnecter();
            AfficherEtat();
        }
    }

    private async void BtnAllerEquipe_Clicked(object sender, EventArgs e)
    {
        try
        {
            // If navigation throws, the user is told to open the menu instead.
            await Shell.Current.GoToAsync("//EquipePage");
        }
        catch
        {
            await DisplayAlert("Équipe", "Ouvrez le menu « Équipe » pour créer le gérant.", "OK");
        }
    }

    // ------------------------------ Recherche ------------------------------

    private void TxtRecherche_TextChanged(object sender, TextChangedEventArgs e)
    {
        FiltrerProduits();
    }

    private void FiltrerProduits()
    {
        string q = TxtRecherche.Text?.Trim() ?? string.Empty;
        // Case-insensitive substring match on Nom, for example "coca" matches "Coca-Cola". An
        // empty or blank query shows _produits itself.
        ListeProduits.ItemsSource = string.IsNullOrEmpty(q)
            ? _produits
            : _produits.Where(p => p.Nom.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    // ------------------------------ Panier ------------------------------

    private void Produit_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is VisualElement v)
        {
            EffetClic.Pulser(v);   // micro-animation
        }
        ProduitCaisse? p = e.Parameter as ProduitCaisse
            ?? (sender as BindableObject)?.BindingContext as ProduitCaisse;
        if (p is null)
        {
            return;
        }
        // A plain tap adds a dose when AvecDose is true and a bouteille otherwise; the dedicated
        // buttons choose the unit explicitly.
        Ajouter(p, p.AvecDose ? "dose" : "bouteille");
    }

    private void BtnDose_Clicked(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is ProduitCaisse p)
        {
            Ajouter(p, "dose");
        }
    }

    private void BtnBouteille_Clicked(object sender, EventArgs e)
    {
        if (sender is Button b && b.CommandParameter is ProduitCaisse p)
        {
            Ajouter(p, "bouteille");
        }
    }

    private void Ajouter(ProduitCaisse produit, string unite)
    {
        // Lines are keyed by product Id plus unit, so one product sold as dose and as bouteille
        // gives two lines. The unit price is fixed when the line is created: PrixDose for dose,
        // PrixVente otherwise.
        LigneTicket? existante = _ticket.FirstOrDefault(l => l.Produit.Id == produit.Id && l.Unite == unite);
        if (existante is null)
        {
            _ticket.Add(new LigneTicket
            {
                Produit = produit,
                Unite = unite,
                PrixUnitaire = unite == "dose" ? produit.PrixDose : produit.PrixVente,
                Quantite = 1
            });
        }
        else
        {
            existante.Quantite += 1;
        }
        // Clears any confirmation or error left from the previous sale.
        Message(string.Empty, true);
        CalculerTotal();
    }

    private void BtnPlus_Clicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is LigneTicket l)
        {
            l.Quantite += 1;
            CalculerTotal();
        }
    }

    private void BtnMoins_Clicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not LigneTicket l)
        {
            return;
        }
        // Minus on a quantity of 1 removes the line rather than leaving a zero line.
        if (l.Quantite > 1)
        {
            l.Quantite -= 1;
        }
        else
        {
            _ticket.Remove(l);
        }
        CalculerTotal();
    }

    private async void BtnVider_Clicked(object sender, EventArgs e)
    {
        if (_ticket.Count == 0)
        {
            return;
        }
        if (await DisplayAlert("Vider le ticket", "Retirer tous les produits du ticket ?", "Vider", "Annuler"))
        {
            _ticket.Clear();
            CalculerTotal();
        }
    }

    private void CalculerTotal()
    {
        // Payment is enabled only when the sum is above zero, so a ticket whose lines total 0
        // cannot be paid.
        decimal total = _ticket.Sum(l => l.SousTotal);
        LblTotal.Text = CaisseOutils.Francs(total);
        bool actif = total > 0;
        BtnEspeces.IsEnabled = actif;
        BtnMobile.IsEnabled = actif;
        BtnCredit.IsEnabled = actif;
    }

    // ------------------------------ Encaissement ------------------------------

    private void BtnEspeces_Clicked(object sender, EventArgs e) => Encaisser("especes", null);
    private void BtnMobile_Clicked(object sender, EventArgs e) => Encaisser("mobile", null);

    private async void BtnCredit_Clicked(object sender, EventArgs e)
    {
        // Input is capped at 60 characters; cancel or a blank name returns without a sale.
        string? client = await DisplayPromptAsync("Vente à crédit",
            "Nom du client (et téléphone si possible) :", "Valider", "Annuler", "Ex : Koffi – 07 00 00 00 00", 60);
        if (string.IsNullOrWhiteSpace(client))
        {
            return;
        }
        Encaisser("credit", client.Trim());
    }

    private void Encaisser(string mode, string? client)
    {
        if (_ticket.Count == 0)
        {
            return;
        }
        try
        {
            // Computed before the ticket is cleared, so the confirmation can show the amount paid.
            decimal total = _ticket.Sum(l => l.SousTotal);
            // A copy is passed, so clearing _ticket afterwards does not empty the list
            // CaisseService received.
            long id = CaisseService.Encaisser(_ticket.ToList(), mode, client);
            _ticket.Clear();
            CalculerTotal();
            // Reloading and refiltering keeps the current search text while showing the new stock.
            _produits = CaisseService.Produits();   // stocks mis à jour
            FiltrerProduits();
            string libelle = mode switch
            {
                "mobile" => "Mobile Money",
                "credit" => "crédit (" + client + ")",
                _ => "espèces"
            };
            Message($"✓ Commande n°{id} encaissée : {CaisseOutils.Francs(total)} en {libelle}", true);
            // Fire-and-forget: the sale is confirmed on screen whatever the sync result.
            _ = SyncService.SynchroniserAsync(false);
        }
        catch (Exception ex)
        {
            // If CaisseService.Encaisser throws, the ticket has not been cleared yet, so the sale
            // can be retried.
            Message("Erreur : " + ex.Message, false);
        }
    }

    private void Message(string texte, bool succes)
    {
        LblMessage.Text = texte;
        // Green for success, red for errors. Empty text hides the label, which is how callers
        // clear the message.
        LblMessage.TextColor = succes ? Color.FromArgb("#047857") : Color.FromArgb("#DC2626");
        LblMessage.IsVisible = !string.IsNullOrEmpty(texte);
    }
}
