/*
 * Carries one unpaid credit order, with text forms of its amount and its timestamp.
 */
namespace BeltaZo.Models;

/// <summary>
/// Commande payée en crédit, en attente de règlement.
/// </summary>
public class CreditClient
{
    public long CommandeId { get; set; }

    public string ClientNom { get; set; } = string.Empty;

    public string DateHeure { get; set; } = string.Empty;

    public string ServeurNom { get; set; } = string.Empty;

    public decimal Montant { get; set; }

    public string Articles { get; set; } = string.Empty;

    public string MontantTexte => $"{Montant:N0} F";

    /// <summary>
    /// Rearranges a "yyyy-MM-dd HH:mm" prefix into "dd/MM à HH:mm". Strings shorter than 16
    /// characters are shown as stored.
    /// </summary>
    public string DateTexte =>
        DateHeure.Length >= 16
            ? $"{DateHeure[8..10]}/{DateHeure[5..7]} à {DateHeure.Substring(11, 5)}"
            : DateHeure;
}
