/*
 * Lists the states a license can be in.
 */
namespace BeltaZo.Services;

public enum EtatLicence
{
    NonActivee,
    Essai,
    Active,
    Expiree,
    Bloquee,
    ConnexionRequise,
    HorlogeModifiee,
}
