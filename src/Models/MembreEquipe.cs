namespace BeltaZo.Models;

/// <summary>
/// Membre de l'équipe (serveur ou gérant) pouvant être choisi sur la caisse.
/// </summary>
public class MembreEquipe
{
    public long Id { get; set; }

    public string Nom { get; set; } = string.Empty;

    public string Role { get; set; } = "serveur";

    /// <summary>
    /// Any role other than "gerant" is treated as a waiter.
    /// </summary>
    public bool EstGerant => Role == "gerant";

    public string RoleTexte => EstGerant ? "Gérant" : "Serveur";

    /// <summary>
    /// Blank names give "?", since slicing an empty trimmed name would throw.
    /// </summary>
    public string Initiale =>
        string.IsNullOrWhiteSpace(Nom) ? "?" : Nom.Trim()[..1].ToUpperInvariant();
}
