/*
 * Holds one order row for a list and derives its display text: the time, the total in francs, a
 * payment label, and a status that shows the cancelled mark in place of the payment label.
 */
namespace BeltaZo.Models;

public class CommandeResume
{
    public long Id { get; set; }

    public string DateHeure { get; set; } = string.Empty;

    public string ServeurNom { get; set; } = string.Empty;

    public string ModePaiement { get; set; } = "especes";

    public string ClientNom { get; set; } = string.Empty;

    public decimal Total { get; set; }

    public string Articles { get; set; } = string.Empty;

    /// <summary>
    /// For a value shaped like "yyyy-MM-dd HH:mm…", characters 11 to 15 give "HH:mm". Strings
    /// shorter than 16 characters are returned unchanged.
    /// </summary>
    public string Heure =>
        DateHeure.Length >= 16 ? DateHeure.Substring(11, 5) : DateHeure;

    public string TotalTexte => $"{Total:N0} F";

    public bool Annulee { get; set; }

    public string ModeTexte => ModePaiement switch
    {
        "mobile" => "Mobile Money",
        "credit" => string.IsNullOrWhiteSpace(ClientNom)
            ? "Crédit"
            : $"Crédit · {ClientNom}",
        _ => "Espèces",
    };

    public string Statut => Annulee ? "ANNULÉE" : ModeTexte;

    public bool PeutAnnuler => !Annulee;
}
