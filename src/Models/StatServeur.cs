/*
 * Holds one server's order count and sales total, with their display strings.
 */
namespace BeltaZo.Models;

public class StatServeur
{
    public string Nom { get; set; } = string.Empty;

    public int NombreCommandes { get; set; }

    public decimal Total { get; set; }

    public string TotalTexte => $"{Total:N0} F";

    public string Detail => $"{NombreCommandes} commande(s)";
}
