/*
 * Checks how three line models turn typed quantity text into numbers and totals, under both fr-FR
 * and en-US.
 */
using System.Globalization;
using Xunit;

namespace IxmeVo.Tests;

/// <summary>
/// Quantities typed at the till, on a delivery note and when editing a sale (fr-FR users).
/// </summary>
public class QuantitesTests
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so every test starts in fr-FR even after another
    /// one switched to en-US.
    /// </summary>
    public QuantitesTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");

    [Fact]
    public void CartItemReadsDotOrCommaAndKeepsTheLastQuantityOnBadText()
    {
        var ligne = new CartItem { PrixUnitaire = 500 };
        ligne.QuantiteTexte = "2.5";
        Assert.Equal(1250, ligne.TotalLigne);
        ligne.QuantiteTexte = "3";
        ligne.QuantiteTexte = "2,5";
        Assert.Equal(1250, ligne.TotalLigne);
        // "2,5x" does not parse, so the previous 2.5 is kept: 500 × 2.5 = 1250.
        ligne.QuantiteTexte = "2,5x";
        Assert.Equal(2.5, ligne.Quantite);
        Assert.Equal(1250, ligne.TotalLigne);
        // On an en-US machine too the text is read as fr-FR: "1.5" is 1,5 and not 15.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        ligne.QuantiteTexte = "1.5";
        Assert.Equal(750, ligne.TotalLigne);
    }

    [Fact]
    public void LigneAchatCountsBadOrNegativeQuantitiesAsZero()
    {
        var ligne = new LigneAchat { PrixUnitaire = 1500, QuantiteTexte = "2.5" };
        Assert.Equal(3750, ligne.TotalLigne);
        // 1500 × 2.5 = 3750; fr-FR groups thousands with a narrow or a regular no-break space,
        // depending on the platform's culture data, so both are turned into a plain space before
        // comparing.
        Assert.Equal("3 750", ligne.TotalLigneStr.Replace('\u202F', ' ').Replace('\u00A0', ' '));
        ligne.QuantiteTexte = "-2";
        Assert.Equal(0, ligne.Quantite);
        // A zero quantity shows "-" instead of a total.
        Assert.Equal("-", ligne.TotalLigneStr);
        ligne.QuantiteTexte = "abc";
        Assert.Equal(0, ligne.Quantite);
    }

    [Fact]
    public void LigneModificationVenteCountsUnparsableTextAsZero()
    {
        var ligne = new LigneModificationVente { PrixUnitaire = 1500, QuantiteAjustee = "3.5" };
        Assert.Equal(5250, ligne.NouveauTotalLigne);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        // The total does not depend on the current culture: 1500 × 3.5 = 5250 under en-US as well.
        Assert.Equal(5250, ligne.NouveauTotalLigne);
        ligne.QuantiteAjustee = "trois";
        Assert.Equal(0, ligne.QuantiteNumerique);
        Assert.Equal(0, ligne.NouveauTotalLigne);
    }
}
