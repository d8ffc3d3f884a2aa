/*
 * Edits the establishment settings: name, address, phone, ticket message and logo. Every time the
 * page appears it reloads the saved values from EtablissementService, which discards unsaved
 * edits. The logo buttons swap the file held in _logo and delete a replaced image unless it is the
 * saved one. Saving writes all fields at once, refreshes the desktop shell and starts a sync
 * without awaiting it.
 */
using BeltaZo.Services;
using Microsoft.Maui.Media;

namespace BeltaZo.Views;

public partial class ParametresPage : ContentPage
{
    private string _logo = string.Empty; // nom du fichier logo (chemin interne), vide si aucun

    public ParametresPage()
    {
        InitializeComponent();
        BtnLogoPhoto.IsVisible = MediaPicker.Default.IsCaptureSupported; // pas d'appareil photo sur PC
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Reloaded on each appearance, not only on construction.
        InfosEtablissement infos = EtablissementService.Lire();
        TxtNom.Text = infos.Nom;
        TxtAdresse.Text = infos.Adresse;
        TxtTelephone.Text = infos.Telephone;
        TxtMessage.Text = infos.MessageTicket;
        _logo = infos.Logo;

        LblConfirmation.IsVisible = false;
        AfficherLogo();
    }

    private void AfficherLogo()
    {
        string? chemin = PhotoProduit.CheminComplet(_logo);
        ImgLogo.Source = chemin != null ? ImageSource.FromFile(chemin) : null;
        ImgLogo.IsVisible = chemin != null;
        BtnLogoRetirer.IsVisible = chemin != null;
        // Initial shown when there is no logo: "maquis" gives "M", an empty name gives "?".
        string nom = (TxtNom.Text ?? string.Empty).Trim();
        LblInitiale.Text = nom.Length > 0 ? nom[..1].ToUpperInvariant() : "?";
    }

    private void TxtNom_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The initial is only visible without a logo, so typing refreshes it only then.
        if (!ImgLogo.IsVisible)
        {
            AfficherLogo();
        }
    }

    private async void ChoisirLogo(bool appareilPhoto)
    {
        try
        {
            string? chemin = await PhotoProduit.ObtenirAsync(appareilPhoto, 256, true);
            if (chemin == null)
            {
                return;
            }
            // L'ancien logo, non enregistré, est abandonné pour ne pas encombrer le disque.
            if (!string.IsNullOrEmpty(_logo) && _logo != EtablissementService.Lire().Logo)
            {
                // Only files picked during this visit are deleted; the saved logo stays because
                // the stored settings still name it.
                PhotoProduit.Supprimer(_logo);
            }
            _logo = chemin;
            LblConfirmation.IsVisible = false;
            AfficherLogo();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Logo", "Impossible d'ajouter l'image : " + ex.Message, "OK");
        }
    }

    private void BtnLogoPhoto_Clicked(object sender, EventArgs e) => ChoisirLogo(true);
    private void BtnLogoGalerie_Clicked(object sender, EventArgs e) => ChoisirLogo(false);

    private void BtnLogoRetirer_Clicked(object sender, EventArgs e)
    {
        // Same rule as in ChoisirLogo: the saved logo file is kept until a new save replaces it.
        if (!string.IsNullOrEmpty(_logo) && _logo != EtablissementService.Lire().Logo)
        {
            PhotoProduit.Supprimer(_logo);
        }
        // Empty means no logo; the change is stored only by BtnEnregistrer_Clicked.
        _logo = string.Empty;
        LblConfirmation.IsVisible = false;
        AfficherLogo();
    }

    private async void BtnEnregistrer_Clicked(object sender, EventArgs e)
    {
        string nom = (TxtNom.Text ?? string.Empty).Trim();
        if (nom.Length == 0)
        {
            await DisplayAlert("Paramètres", "Indiquez le nom du maquis ou du bar.", "OK");
            return;
        }

        EtablissementService.Enregistrer(new InfosEtablissement
        {
            Nom = nom,
            Adresse = TxtAdresse.Text ?? string.Empty,
            Telephone = TxtTelephone.Text ?? string.Empty,
            MessageTicket = TxtMessage.Text ?? string.Empty,
            Logo = _logo
        });

        // Cleared again whenever the logo changes or the page reappears.
        LblConfirmation.IsVisible = true;
        if (Shell.Current is AppShellDesktop bureau)
        {
            bureau.RafraichirEtablissement();
        }
        // The sync task is discarded, so the handler neither waits for it nor sees its errors.
        _ = SyncService.SynchroniserAsync(false);
    }
}
