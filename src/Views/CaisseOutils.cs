namespace BeltaZo.Views;

/// <summary>
/// Outils partagés des écrans de caisse.
/// </summary>
public static class CaisseOutils
{
    /// <summary>
    /// Demande le code PIN d'un gérant avant une opération sensible.
    /// Retourne le nom du gérant, ou null si annulé/incorrect.
    /// </summary>
    public static async Task<string?> DemanderPinGerantAsync(Page page, string action)
    {
        // The entry is capped at 4 characters on a numeric keyboard.
        string? pin = await page.DisplayPromptAsync(
            "Code gérant",
            $"{action}\nSaisissez le code PIN d'un gérant.",
            "Valider", "Annuler", "4 chiffres", 4, Keyboard.Numeric, "");

        // A null entry means the prompt was cancelled; no error alert is shown then.
        if (pin == null) return null;
        // The PIN is trimmed before both the check and the name lookup, so stray spaces typed
        // around it don't cause a rejection.
        if (Services.CaisseService.EstPinGerant(pin.Trim()))
            return Services.CaisseService.NomGerantDuPin(pin.Trim());

        await page.DisplayAlert("Code incorrect", "Ce code ne correspond à aucun gérant.", "OK");
        return null;
    }

    /// <summary>Formate un montant en francs.</summary>
    public static string Francs(decimal montant) => $"{montant:N0} F";
}
