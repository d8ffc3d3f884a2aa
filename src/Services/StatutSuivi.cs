/*
 * Plain settable data describing remote tracking: permission, reason, activity, phone count and
 * last synchronisation.
 */
namespace BeltaZo.Services;
public sealed class StatutSuivi
{
    public bool Autorise { get; set; }
    public string? Raison { get; set; }
    public bool SuiviActif { get; set; }
    public int Telephones { get; set; }
    public string DerniereSynchro { get; set; } = string.Empty;
}
