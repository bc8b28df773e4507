/*
 * Tests the licence gate and its local storage. With no token, the state is NonActivee, the gate
 * is not authorised and a verification is advised; a token whose signature does not verify is also
 * refused. Other tests check the device id's format and persistence, and how StockageLocal reads
 * back numbers, text and missing keys.
 */
using System.Text.RegularExpressions;
using IxmeVo.Services;
using Xunit;

namespace IxmeVo.Tests;

public class LicenceTests
{
    [Fact]
    public void WithoutAValidTokenTheLicenceGateStaysClosed()
    {
        // Clears the token so the test starts with nothing activated.
        StockageLocal.EcrireTexte("Licence_Jeton", "");
        var statut = LicenceService.StatutActuel();
        Assert.Equal(EtatLicence.NonActivee, statut.Etat);
        Assert.False(statut.Autorise);
        Assert.True(LicenceService.VerificationConseillee());

        // A token whose signature does not verify is not trusted, whatever it claims.
        var contenu = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"appareilId\":\"{IdentifiantAppareil.Obtenir()}\",\"statut\":\"active\",\"dateExpiration\":\"2099-01-01\",\"formule\":\"depotpro\",\"heureServeurUtc\":\"{DateTime.UtcNow:O}\"}}"));
        StockageLocal.EcrireTexte("Licence_Jeton", $"{{\"payload\":\"{contenu}\",\"signature\":\"{Convert.ToBase64String(new byte[64])}\"}}");
        Assert.Equal(EtatLicence.NonActivee, LicenceService.StatutActuel().Etat);
        // Clears the token again so the other tests see no leftover token.
        StockageLocal.EcrireTexte("Licence_Jeton", "");
    }

    [Fact]
    public void TheDeviceIdIsStableAndStored()
    {
        var id = IdentifiantAppareil.Obtenir();
        // The id is "DDP-" followed by three groups of four uppercase hexadecimal digits.
        Assert.Matches(new Regex("^DDP-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), id);
        Assert.Equal(id, IdentifiantAppareil.Obtenir());
        // The id is saved under the key AppareilId, which is why a second call returns the same
        // value.
        Assert.Equal(id, StockageLocal.LireTexte("AppareilId"));
    }

    [Fact]
    public void StockageLocalReadsBackNumbersAndDefaults()
    {
        // The value is beyond the Int32 range, so the round trip shows it is stored without losing
        // the high bits.
        StockageLocal.EcrireNombre("Test_Nombre", 638_000_000_000_000_000);
        Assert.Equal(638_000_000_000_000_000, StockageLocal.LireNombre("Test_Nombre"));
        StockageLocal.EcrireTexte("Test_Texte", "pas un nombre");
        // Text that is not a number and a missing key both read back as 0; LireTexte returns the
        // supplied default for a missing key.
        Assert.Equal(0, StockageLocal.LireNombre("Test_Texte"));
        Assert.Equal(0, StockageLocal.LireNombre("Test_Absent"));
        Assert.Equal("défaut", StockageLocal.LireTexte("Test_Absent", "défaut"));
    }
}
