/*
 * Keeps the list of depots as JSON in a per-user application data folder. It also creates each
 * depot's SQLite database with its full schema and initial information rows. LoadDepots creates
 * the folder when it is missing. SaveDepots and CreateDatabase write into the same folder without
 * creating it, so they need it to exist already. CreateDatabase copies an optional logo next to
 * the database and seeds its path with the depot details. Parametres is created empty;
 * DashboardWindow inserts its row when it first opens the database.
 */
using System;
using System.Collections.Generic;
using IxmeVo.Services;
using System.IO;
using System.Text.Json;

namespace IxmeVo {
    public static class DepotManager {
        // Dossier de configuration personnel et écrivable de l'application
        public static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxmeVo"
        );

        // Fichier de configuration des dépôts (chemin absolu)
        private static readonly string ConfigFile = Path.Combine(AppDataFolder, "depots.json");

        /// <summary>
        /// Charge la liste des dépôts depuis le fichier JSON.
        /// </summary>
        public static List<DepotModel> LoadDepots() {
            // Creating the folder here also prepares it for later saves and database creation.
            if (!Directory.Exists(AppDataFolder)) Directory.CreateDirectory(AppDataFolder);

            // A missing file, as on a first run, means no depots yet rather than an error.
            if (!File.Exists(ConfigFile)) return new List<DepotModel>();

            string json = File.ReadAllText(ConfigFile);
            // A JSON literal null deserializes to null and falls back to an empty list. Malformed
            // JSON throws JsonException to the caller.
            return JsonSerializer.Deserialize<List<DepotModel>>(json) ?? new List<DepotModel>();
        }

        /// <summary>
        /// Sauvegarde la liste des dépôts dans le fichier JSON
        /// </summary>
        public static void SaveDepots(List<DepotModel> depots) {
            // The whole list is rewritten on each call, so callers must pass the complete list.
            // WriteAllText replaces any existing file.
            string json = JsonSerializer.Serialize(depots, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFile, json);
        }

        /// <summary>
        /// Crée une base de données SQLite vierge pour le nouveau dépôt
        /// </summary>
        public static void CreateDatabase(string dbFileName, string name, string address, string phone, string sourceLogoPath) {
            // A plain file name puts the database beside depots.json. Path.Combine returns a
            // rooted dbFileName unchanged, so the folder would be ignored.
            string dbPath = Path.Combine(AppDataFolder, dbFileName);

            // Stays empty when the source is null, empty or not an existing file, and that value
            // is what gets seeded as the logo.
            string finalLogoPath = "";

            if (!string.IsNullOrEmpty(sourceLogoPath) && File.Exists(sourceLogoPath)) {
                string extension = Path.GetExtension(sourceLogoPath);

                // Example: dbFileName "depot1.db" and source "logo.png" give "depot1_logo.png" in
                // AppDataFolder.
                string newLogoName = Path.GetFileNameWithoutExtension(dbFileName) + "_logo" + extension;

                finalLogoPath = Path.Combine(AppDataFolder, newLogoName);

                // The overwrite flag lets a database recreated with the same file name replace its
                // earlier logo copy instead of throwing.
                File.Copy(sourceLogoPath, finalLogoPath, true);
            }

            // SQLite creates the database file when it opens a path that does not yet exist. Every
            // table the screens read or write is created here with all its columns, since each
            // screen creates only some of them.
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}");
            // The connection is disposed when the method returns, after both commands have run.
            connection.Open();

            // IF NOT EXISTS makes this script harmless on an existing database, but an existing
            // table keeps its current columns.
            string createTablesSql = @"
                    CREATE TABLE IF NOT EXISTS Informations (
                        Cle TEXT PRIMARY KEY,
                        Valeur TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Parametres (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        NomDepot TEXT,
                        Adresse TEXT,
                        Contact TEXT,
                        MessageTicket1 TEXT,
                        MessageTicket2 TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Tiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT,
                        TypeTier TEXT,
                        Telephone TEXT,
                        Adresse TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Produits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT,
                        PrixAchat REAL DEFAULT 0,
                        Prix REAL,
                        Quantite REAL,
                        TypeEmballage TEXT DEFAULT '',
                        ImagePath TEXT DEFAULT '',
                        QuantiteEmballage INTEGER DEFAULT 0,
                        StockAlerte REAL DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS Casiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Marque TEXT NOT NULL,
                        Quantite REAL DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS DettesCasiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TierId INTEGER,
                        TierNom TEXT,
                        TypeTier TEXT,
                        CasierId INTEGER,
                        Marque TEXT,
                        QuantiteDue REAL DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS HistoriqueCasiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateMvt TEXT,
                        ClientNom TEXT,
                        Marque TEXT,
                        Quantite REAL,
                        TypeMvt TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Factures (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Reference TEXT,
                        DateFacture TEXT,
                        ClientId INTEGER,
                        ClientNom TEXT,
                        Total REAL,
                        PousseurId INTEGER,
                        PousseurNom TEXT,
                        ModePaiement TEXT DEFAULT 'Espèces (Caisse)',
                        MontantVerse REAL DEFAULT 0,
                        ResteAPayer REAL DEFAULT 0,
                        IsCloture INTEGER DEFAULT 0,
                        ClotureId INTEGER DEFAULT 0,
                        EstValide INTEGER DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS FactureDetails (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FactureId INTEGER,
                        ProduitId INTEGER,
                        NomProduit TEXT,
                        PrixUnitaire REAL,
                        Quantite REAL,
                        TotalLigne REAL
                    );
                    CREATE TABLE IF NOT EXISTS Reglements (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TierId INTEGER,
                        TypeTier TEXT,
                        Montant REAL,
                        DateReglement TEXT,
                        ClotureId INTEGER DEFAULT 0,
                        FactureRef TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Clotures (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateCloture TEXT,
                        TotalCaisse REAL,
                        TotalWave REAL,
                        TotalCredit REAL,
                        ChiffreAffaires REAL,
                        TotalAchats REAL,
                        Benefice REAL
                    );
                    CREATE TABLE IF NOT EXISTS MouvementsCaisse (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateMouvement TEXT,
                        TypeMouvement TEXT,
                        Motif TEXT,
                        Montant REAL,
                        ModePaiement TEXT,
                        ClotureId INTEGER DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS FournisseurFinances (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateLivraison TEXT,
                        FournisseurNom TEXT,
                        MontantTotal REAL DEFAULT 0,
                        TotalVerse REAL DEFAULT 0,
                        ClotureId INTEGER DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS FournisseurFinanceDetails (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FinanceId INTEGER,
                        NomProduit TEXT,
                        PrixUnitaire REAL,
                        Quantite REAL,
                        TotalLigne REAL
                    );
                    CREATE TABLE IF NOT EXISTS FournisseurVersements (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FinanceId INTEGER,
                        DateVersement TEXT,
                        Montant REAL,
                        Recepteur TEXT
                    );
                    CREATE TABLE IF NOT EXISTS FournisseurCasiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurNom TEXT,
                        TypeCasier TEXT,
                        CasiersRecus REAL DEFAULT 0,
                        CasiersRendus REAL DEFAULT 0
                    );
                ";

            using (var cmdTables = connection.CreateCommand()) {
                cmdTables.CommandText = createTablesSql;
                // Microsoft.Data.Sqlite runs each statement of a multi-statement command text in
                // this one call.
                cmdTables.ExecuteNonQuery();
            }

            // Cle is the primary key, so INSERT OR REPLACE overwrites an existing key instead of
            // failing, and repeated calls reset these six values. The two footer lines are fixed;
            // only name, address, contact and logo come from the arguments.
            string seedDataSql = @"
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('Nom', @nom);
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('Adresse', @adresse);
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('Contact', @telephone);
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('Logo', @logo);
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('PiedPage1', 'Merci de votre visite');
                    INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES ('PiedPage2', 'À bientôt');
                ";

            using (var cmdSeed = connection.CreateCommand()) {
                cmdSeed.CommandText = seedDataSql;

                // Null arguments are replaced by empty strings, so each key gets a text value.
                cmdSeed.Parameters.AddWithValue("@nom", name ?? "");
                cmdSeed.Parameters.AddWithValue("@adresse", address ?? "");
                cmdSeed.Parameters.AddWithValue("@telephone", phone ?? "");
                cmdSeed.Parameters.AddWithValue("@logo", finalLogoPath ?? "");

                cmdSeed.ExecuteNonQuery();
            }
        }
    }
}
