/*
 * Checks depot creation end to end in the temporary profile set up by Profil. The depot list
 * starts empty, and CreateDatabase writes the Informations key/value rows and copies the logo next
 * to the database. The test then confirms that every table and column in Schema exists. Last, it
 * checks that SaveDepots followed by LoadDepots returns the single saved entry.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace IxmeVo.Tests;

public class DepotTests
{
    // Every table the screens read or write, with every column they use.
    private static readonly Dictionary<string, string> Schema = new()
    {
        ["Informations"] = "Cle Valeur",
        ["Parametres"] = "Id NomDepot Adresse Contact MessageTicket1 MessageTicket2",
        ["Tiers"] = "Id Nom TypeTier Telephone Adresse",
        ["Produits"] = "Id Nom PrixAchat Prix Quantite TypeEmballage ImagePath QuantiteEmballage StockAlerte",
        ["Casiers"] = "Id Marque Quantite",
        ["DettesCasiers"] = "Id TierId TierNom TypeTier CasierId Marque QuantiteDue",
        ["HistoriqueCasiers"] = "Id DateMvt ClientNom Marque Quantite TypeMvt",
        ["Factures"] = "Id Reference DateFacture ClientId ClientNom Total PousseurId PousseurNom ModePaiement MontantVerse ResteAPayer IsCloture ClotureId EstValide",
        ["FactureDetails"] = "Id FactureId ProduitId NomProduit PrixUnitaire Quantite TotalLigne",
        ["Reglements"] = "Id TierId TypeTier Montant DateReglement ClotureId FactureRef",
        ["Clotures"] = "Id DateCloture TotalCaisse TotalWave TotalCredit ChiffreAffaires TotalAchats Benefice",
        ["MouvementsCaisse"] = "Id DateMouvement TypeMouvement Motif Montant ModePaiement ClotureId",
        ["FournisseurFinances"] = "Id DateLivraison FournisseurNom MontantTotal TotalVerse ClotureId",
        ["FournisseurFinanceDetails"] = "Id FinanceId NomProduit PrixUnitaire Quantite TotalLigne",
        ["FournisseurVersements"] = "Id FinanceId DateVersement Montant Recepteur",
        ["FournisseurCasiers"] = "Id FournisseurNom TypeCasier CasiersRecus CasiersRendus",
    };

    [Fact]
    public void CreatingADepotMakesItsDatabaseLogoAndListEntry()
    {
        // This holds only in a fresh profile: Profil gives each run a new folder, and tests run
        // one at a time.
        Assert.Empty(DepotManager.LoadDepots());

        // The logo's content "image" is checked later against the copy to prove the file was
        // copied.
        string logo = Path.Combine(Profil.Dossier, "logo.png");
        File.WriteAllText(logo, "image");
        DepotManager.CreateDatabase("depot1.db", "Dépôt Central", "Rue 12", "0700000000", logo);
        string chemin = Path.Combine(DepotManager.AppDataFolder, "depot1.db");
        string logoCopie = Path.Combine(DepotManager.AppDataFolder, "depot1_logo.png");
        Assert.Equal("image", File.ReadAllText(logoCopie));

        using (var conn = new SqliteConnection($"Data Source={chemin}"))
        {
            conn.Open();
            var infos = new Dictionary<string, string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Cle, Valeur FROM Informations";
                using var r = cmd.ExecuteReader();
                while (r.Read()) infos[r.GetString(0)] = r.GetString(1);
            }
            Assert.Equal("Dépôt Central", infos["Nom"]);
            Assert.Equal("Rue 12", infos["Adresse"]);
            Assert.Equal("0700000000", infos["Contact"]);
            // The Logo entry holds the path of the copy beside the database, not the source path.
            Assert.Equal(logoCopie, infos["Logo"]);

            foreach (var (table, colonnes) in Schema)
            {
                var presentes = new List<string>();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
                using var r = cmd.ExecuteReader();
                while (r.Read()) presentes.Add(r.GetString(0));
                // Schema columns need only be a subset, so extra columns pass; on failure the
                // message lists the columns actually found.
                Assert.True(colonnes.Split(' ').All(presentes.Contains), $"{table} : {string.Join(", ", presentes)}");
            }
        }
        // Pooled connections are released so the database file is no longer held open before the
        // depot list is saved.
        SqliteConnection.ClearAllPools();

        DepotManager.SaveDepots(new List<DepotModel> { new() { Nom = "Dépôt Central", Chemin = chemin } });
        var depot = Assert.Single(DepotManager.LoadDepots());
        Assert.Equal("Dépôt Central", depot.Nom);
        Assert.Equal(chemin, depot.Chemin);
    }
}
