using BeltaZo.Models;
using BeltaZo.Services;

namespace BeltaZo.Views;

/// <summary>
/// Où le restaurant gère son équipe de serveurs.
///
/// Chaque membre a son propre code PIN : c'est comme ça que la caisse sait qui
/// a encaissé quoi, sans demander à tout le monde d'utiliser le même code.
///
/// Créer le gérant : le tout premier membre ajouté devient gérant, et à partir
/// de là il faut son code PIN pour toute modification.
/// </summary>
public partial class EquipePage : ContentPage
{
	private static readonly Color Nuit = Color.FromArgb("#161C24");
	private static readonly Color Blanc = Colors.White;
	private static readonly Color Texte = Color.FromArgb("#161C24");

	/// <summary>Rôle choisi pour le prochain membre ajouté.</summary>
	private string _role = "serveur";

	public EquipePage()
	{
		InitializeComponent();
		ChoisirRole("serveur");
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
			// Initialiser runs before the team is read, each time the page appears.
			CaisseService.Initialiser();

			var membres = CaisseService.Equipe();
			BindableLayout.SetItemsSource(ListeMembres, membres);
			LblAucun.IsVisible = membres.Count == 0;

			// Tant qu'il n'y a pas de gérant, c'est lui qu'on crée ici.
			var premier = !membres.Any(m => m.EstGerant);
			CartePremierGerant.IsVisible = premier;
			ZoneRole.IsVisible = !premier;
			LblTitreAjout.Text = premier ? "Créer le gérant" : "Ajouter un membre";

			// With no manager yet the role picker is hidden, so the role is forced here; otherwise
			// the first member could be saved as a server and no one could approve changes.
			if (premier)
				ChoisirRole("gerant");
		}
		catch (Exception ex)
		{
			DisplayAlert("Erreur", ex.Message, "OK");
		}
	}

	/// <summary>
	/// Selected button shows the dark background with white text, the other the reverse.
	/// </summary>
	private void ChoisirRole(string role)
	{
		_role = role;
		BtnRoleServeur.BackgroundColor = role == "serveur" ? Nuit : Blanc;
		BtnRoleServeur.TextColor = role == "serveur" ? Blanc : Texte;
		BtnRoleGerant.BackgroundColor = role == "gerant" ? Nuit : Blanc;
		BtnRoleGerant.TextColor = role == "gerant" ? Blanc : Texte;
	}

	private void BtnRoleServeur_Clicked(object sender, EventArgs e) => ChoisirRole("serveur");
	private void BtnRoleGerant_Clicked(object sender, EventArgs e) => ChoisirRole("gerant");

	private void Message(string texte, bool succes)
	{
		LblMessage.Text = texte;
		LblMessage.TextColor = succes
		? Color.FromArgb("#047857")
		: Color.FromArgb("#DC2626");
		// An empty text hides the label whatever the colour.
		LblMessage.IsVisible = !string.IsNullOrEmpty(texte);
	}

	private async void BtnAjouter_Clicked(object sender, EventArgs e)
	{
		// Si l'équipe existe déjà, ajouter quelqu'un est une décision de gérant.
		if (CaisseService.ExisteUnGerant() &&
		await CaisseOutils.DemanderPinGerantAsync(this, "Ajouter un membre à l'équipe.") is null)
			return;

		// AjouterMembre returns null on success and an error message otherwise. The name is passed
		// untrimmed, while the PIN is trimmed.
		var resultat = CaisseService.AjouterMembre(
		TxtNom.Text ?? string.Empty,
		TxtPin.Text?.Trim() ?? string.Empty,
		_role);

		if (resultat != null)
		{
			Message(resultat, false);
			return;
		}

		// The name is read before the fields are cleared just below.
		Message(TxtNom.Text?.Trim() + " a été ajouté(e).", true);
		TxtNom.Text = string.Empty;
		TxtPin.Text = string.Empty;
		// Reset to server before reloading; if there is still no manager, Charger switches the
		// role back to manager.
		ChoisirRole("serveur");
		Charger();
	}

	private async void BtnRetirer_Clicked(object sender, EventArgs e)
	{
		if ((sender as BindableObject)?.BindingContext is not MembreEquipe membre) return;

		// Removing the last manager is refused before asking for a PIN, so the team always keeps
		// at least one manager.
		if (membre.EstGerant && CaisseService.Equipe().Count(m => m.EstGerant) == 1)
		{
			await DisplayAlert("Impossible",
			"Il faut garder au moins un gérant. Ajoutez-en un autre avant de retirer celui-ci.",
			"OK");
			return;
		}

		var gerant = await CaisseOutils.DemanderPinGerantAsync(this,
		$"Retirer {membre.Nom} de l'équipe.");
		if (gerant is null) return;

		// The member is deactivated rather than deleted, so their past sales stay recorded.
		CaisseService.DesactiverMembre(membre.Id);
		Message($"{membre.Nom} a été retiré(e). Ses ventes passées restent enregistrées.", true);
		Charger();
	}

	private async void BtnChangerPin_Clicked(object sender, EventArgs e)
	{
		if ((sender as BindableObject)?.BindingContext is not MembreEquipe membre) return;

		var gerant = await CaisseOutils.DemanderPinGerantAsync(this,
		$"Changer le code PIN de {membre.Nom}.");
		if (gerant is null) return;

		var nouveau = await DisplayPromptAsync("Nouveau code PIN",
		$"Nouveau code à 4 chiffres pour {membre.Nom} :", "Enregistrer", "Annuler",
		placeholder: "4 chiffres", maxLength: 4, keyboard: Keyboard.Numeric);
		if (nouveau is null) return;

		// ChangerPin follows the same rule: null means success and any other text is shown in red.
		var resultat = CaisseService.ChangerPin(membre.Id, nouveau.Trim());
		Message(resultat ?? $"Code PIN de {membre.Nom} modifié.", resultat == null);
	}
}
