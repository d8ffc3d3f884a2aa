/*
 * Holds one day's cash register totals, split by payment mode, and the order count.
 */
namespace BeltaZo.Models;

public class ResumeJourCaisse
{
    public decimal Total { get; set; }

    public decimal Especes { get; set; }

    public decimal Mobile { get; set; }

    public decimal Credit { get; set; }

    public int NombreCommandes { get; set; }
}
