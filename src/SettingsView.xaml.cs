using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// This path is used both to open the depot database and as the key matched against DbPath
        /// or Chemin in the launcher databases.
        /// </summary>
        private string _dbPath;

        public SettingsView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            // The table must exist before LoadSettings, or the SELECT would fail on a fresh
            // database.
            InitializeDatabase();
            LoadSettings();
        }

        private void InitializeDatabase()
        {
            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS Informations (Cle TEXT PRIMARY KEY, Valeur TEXT);";
                    command.ExecuteNonQuery();
                }
            }
        }

        private void LoadSettings()
        {
            try
            {
                using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT Cle, Valeur FROM Informations";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string key = reader.GetString(0);
                                // A NULL value shows as an empty box. Unknown keys are ignored,
                                // and a missing key leaves its box unchanged.
                                string value = reader.IsDBNull(1) ? "" : reader.GetString(1);

                                switch (key)
                                {
                                    case "Nom": TxtNomDepot.Text = value; break;
                                    case "Adresse": TxtAdresse.Text = value; break;
                                    case "Contact": TxtContact.Text = value; break;
                                    case "PiedPage1": TxtPied1.Text = value; break;
                                    case "PiedPage2": TxtPied2.Text = value; break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur de chargement des paramètres : " + ex.Message);
            }
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Save each setting individually
                        SaveSetting(connection, transaction, "Nom", TxtNomDepot.Text);
                        SaveSetting(connection, transaction, "Adresse", TxtAdresse.Text);
                        SaveSetting(connection, transaction, "Contact", TxtContact.Text);
                        SaveSetting(connection, transaction, "PiedPage1", TxtPied1.Text);
                        SaveSetting(connection, transaction, "PiedPage2", TxtPied2.Text);

                        // The printed ticket reads its header and footers from Parametres.
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "UPDATE Parametres SET NomDepot = @nom, Adresse = @adresse, Contact = @contact, MessageTicket1 = @msg1, MessageTicket2 = @msg2";
                            command.Parameters.AddWithValue("@nom", TxtNomDepot.Text);
                            command.Parameters.AddWithValue("@adresse", TxtAdresse.Text);
                            command.Parameters.AddWithValue("@contact", TxtContact.Text);
                            command.Parameters.AddWithValue("@msg1", TxtPied1.Text);
                            command.Parameters.AddWithValue("@msg2", TxtPied2.Text);
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        
                        // This runs only after Commit, so the launcher name changes only once the
                        // local save has succeeded. Its errors are swallowed, so the success
                        // message still appears.
                        UpdateMasterDatabaseName(TxtNomDepot.Text);

                        MessageBox.Show("Paramètres enregistrés avec succès !\n\nLe nom du dépôt a été mis à jour. (Vous verrez le changement dans le menu au prochain démarrage).", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // The rollback restores all five keys, so a failed save never leaves a mix
                        // of old and new values.
                        transaction.Rollback();
                        MessageBox.Show("Erreur d'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void SaveSetting(SqliteConnection connection, SqliteTransaction transaction, string cle, string valeur)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // "INSERT OR REPLACE" marche bien avec SQLite car Cle est PRIMARY KEY
                command.CommandText = "INSERT OR REPLACE INTO Informations (Cle, Valeur) VALUES (@cle, @valeur)";
                command.Parameters.AddWithValue("@cle", cle);
                command.Parameters.AddWithValue("@valeur", valeur);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Met à jour le nom du dépôt dans la base Master (utilisée par le Launcher pour l'affichage)
        /// </summary>
        private void UpdateMasterDatabaseName(string newName)
        {
            // The launcher lists the names held in depots.json.
            try
            {
                var depots = DepotManager.LoadDepots();
                foreach (var depot in depots)
                    if (depot.Chemin == _dbPath) depot.Nom = newName;
                DepotManager.SaveDepots(depots);
            }
            catch { /* comme plus bas : la sauvegarde locale est déjà faite */ }

            // These are relative paths, resolved against the current working directory. Every file
            // found gets both updates.
            string[] masterDbFiles = { "DigitDepot_Master.db", "Master.db", "Workspaces.db", "Depots.db" };
            
            foreach (var dbFile in masterDbFiles)
            {
                if (File.Exists(dbFile))
                {
                    try
                    {
                        using (var connection = new SqliteConnection($"Data Source={dbFile}"))
                        {
                            connection.Open();
                            using (var cmd = connection.CreateCommand())
                            {
                                // On met à jour les deux tables possibles pour être safe, chacune à part :
                                // une table absente n'empêche pas la mise à jour de l'autre
                                cmd.Parameters.AddWithValue("@name", newName);
                                cmd.Parameters.AddWithValue("@path", _dbPath);
                                foreach (var sql in new[] { "UPDATE Workspaces SET Name = @name WHERE DbPath = @path;", "UPDATE Depots SET Nom = @name WHERE Chemin = @path;" })
                                {
                                    try { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } catch { }
                                }
                            }
                        }
                    }
                    catch { /* Ignorer les erreurs si la DB n'existe pas ou verrouillée, on a déjà sauvegardé localement */ }
                }
            }
        }

        private void BtnUnlockReset_Click(object sender, RoutedEventArgs e)
        {
            PanelAuth.Visibility = Visibility.Visible;
            BtnUnlockReset.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmReset_Click(object sender, RoutedEventArgs e)
        {
            // The check is an exact, case-sensitive match after trimming. "supprimer" or
            // "SUPPRIMER." are rejected.
            string confirm = (TxtConfirmation.Text ?? "").Trim();
            if (confirm != "SUPPRIMER")
            {
                MessageBox.Show("Tapez le mot SUPPRIMER pour confirmer la réinitialisation.", "Confirmation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resultat = MessageBox.Show(
                "ÊTES-VOUS ABSOLUMENT SÛR ?\n\n" +
                "Tous les produits, stocks, ventes, casiers, clients et crédits de ce dépôt vont être effacés.\n\n" +
                "Une sauvegarde sera faite juste avant.",
                "Réinitialiser le dépôt",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            // The default button is No, so pressing Enter cancels.
            if (resultat != MessageBoxResult.Yes) return;

            try
            {
                // The backup runs before any DELETE. If it throws, control jumps to the catch with
                // the data untouched, which is what the error message tells the user.
                string fichierSauvegarde = SauvegarderDepot();

                using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    connection.Open();

                    // The table list is read before the transaction begins, and the reader is
                    // closed before any DELETE runs.
                    List<string> tables = new List<string>();
                    using (var cmdTables = connection.CreateCommand())
                    {
                        cmdTables.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                        using (var reader = cmdTables.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tables.Add(reader.GetString(0));
                            }
                        }
                    }

                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var table in tables)
                        {
                            // On garde les infos générales du dépôt (nom, adresse, paramètres d'impression)
                            if (table == "Informations" || table == "Parametres") continue;

                            using (var cmdDelete = connection.CreateCommand())
                            {
                                cmdDelete.Transaction = transaction;
                                // A table name cannot be a parameter. It comes from sqlite_master
                                // and is quoted, and any embedded double quote is doubled so the
                                // name stays one valid identifier.
                                cmdDelete.CommandText = $"DELETE FROM \"{table.Replace("\"", "\"\"")}\"";
                                cmdDelete.ExecuteNonQuery();
                            }
                        }

                        // On remet les compteurs d'identifiants à zéro
                        using (var cmdSeq = connection.CreateCommand())
                        {
                            cmdSeq.Transaction = transaction;
                            // sqlite_sequence exists only once an AUTOINCREMENT table has been
                            // created. Deleting from it without this check would throw on such a
                            // database and roll back the whole reset.
                            cmdSeq.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name='sqlite_sequence'";
                            long presenceSequence = Convert.ToInt64(cmdSeq.ExecuteScalar());
                            if (presenceSequence > 0)
                            {
                                cmdSeq.CommandText = "DELETE FROM sqlite_sequence";
                                cmdSeq.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }

                    // SQLite refuses VACUUM inside a transaction, so it runs after Commit. It
                    // shrinks the file once the rows are deleted.
                    using (var cmdVacuum = connection.CreateCommand())
                    {
                        cmdVacuum.CommandText = "VACUUM";
                        cmdVacuum.ExecuteNonQuery();
                    }
                }

                // This puts the panel back into its locked state so another reset needs the word
                // typed again.
                TxtConfirmation.Text = "";
                PanelAuth.Visibility = Visibility.Collapsed;
                BtnUnlockReset.Visibility = Visibility.Visible;

                MessageBox.Show(
                    $"Le dépôt a été réinitialisé. Vous repartez de zéro.\n\nSauvegarde de l'ancien contenu :\n{fichierSauvegarde}",
                    "Réinitialisation réussie",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erreur lors de la réinitialisation : {ex.Message}\n\n" +
                    "Aucune donnée n'a été effacée si la sauvegarde a échoué.",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private string SauvegarderDepot()
        {
            string dossierSauvegardes = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxmeVo",
                "Sauvegardes");
            Directory.CreateDirectory(dossierSauvegardes);

            // The file name uses the database name plus a timestamp to the second, so each reset
            // gets its own file instead of reusing the last one.
            string nomFichier = $"{Path.GetFileNameWithoutExtension(_dbPath)}_avant-reinitialisation_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db";
            string cheminSauvegarde = Path.Combine(dossierSauvegardes, nomFichier);

            using (var source = new SqliteConnection($"Data Source={_dbPath}"))
            using (var cible = new SqliteConnection($"Data Source={cheminSauvegarde}"))
            {
                source.Open();
                cible.Open();
                source.BackupDatabase(cible);
            }

            // Relâche les connexions en attente sur le fichier de sauvegarde
            SqliteConnection.ClearPool(new SqliteConnection($"Data Source={cheminSauvegarde}"));

            return cheminSauvegarde;
        }
    }
}
