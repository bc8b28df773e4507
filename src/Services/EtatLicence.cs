/*
 * Lists the licence states; StatutLicence.Autorise grants access only for Essai and Active.
 */
using System.Windows;

namespace IxmeVo.Services;

public enum EtatLicence
{
    NonActivee,
    Essai,
    Active,
    Expiree,
    Bloquee,
    ConnexionRequise,
    HorlogeModifiee
}
