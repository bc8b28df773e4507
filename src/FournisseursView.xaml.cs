/*
 * Lists the supplier credit deliveries and the crates still owed to suppliers, and records
 * payments and crate returns against them. The constructor binds two observable collections to the
 * grids and fills them through LoadData, and each button handler calls LoadData again after a
 * successful commit so that settled rows leave the grids. Each handler checks the selection and
 * the typed value in a fixed order, then writes all its rows through Executer inside one
 * transaction on a fresh connection. If any statement throws, the handler rolls back and shows the
 * error message. Typed amounts go through LireNombre.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    /// <summary>
    /// Settles what StockView's credit deliveries leave owed to suppliers: the money
    /// (FournisseurFinances) and the crates (FournisseurCasiers).
    /// </summary>
    public partial class FournisseursView : UserControl
    {
        /// <summary>
        /// Path of the depot's SQLite file; every method opens its own short-lived connection from
        /// it.
        /// </summary>
        private string _dbPath;

        public ObservableCollection<LivraisonFournisseurModel> CreditsList { get; set; }
        public ObservableCollection<ConsigneFournisseurModel> ConsignesList { get; set; }

        public FournisseursView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            // The collections are created once and then only cleared and refilled, so the grid
            // bindings set just below stay valid across reloads.
            CreditsList = new ObservableCollection<LivraisonFournisseurModel>();
            ConsignesList = new ObservableCollection<ConsigneFournisseurModel>();
            GridCredits.ItemsSource = CreditsList;
            GridConsignes.ItemsSource = ConsignesList;

            LoadData();
        }

        private void LoadData()
        {
            CreditsList.Clear();
            // Both lists are cleared before refilling, so a reload after a save replaces the rows
            // instead of appending duplicates.
            foreach (var livraison in LivraisonFournisseurModel.Charger(_dbPath, true)) CreditsList.Add(livraison);

            ConsignesList.Clear();
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only rows with more crates received than returned are listed: with 10 received and 4
            // returned the row shows, and returning the other 6 makes 10 = 10, so it drops out on
            // the next reload.
            cmd.CommandText = "SELECT Id, FournisseurNom, TypeCasier, CasiersRecus, CasiersRendus FROM FournisseurCasiers WHERE CasiersRecus > CasiersRendus ORDER BY FournisseurNom, TypeCasier";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // NULL text columns become empty strings and NULL counts become 0.
                ConsignesList.Add(new ConsigneFournisseurModel
                {
                    Id = reader.GetInt32(0),
                    FournisseurNom = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    TypeCasier = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    CasiersRecus = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                    CasiersRendus = reader.IsDBNull(4) ? 0 : reader.GetDouble(4)
                });
            }
        }

        /// <summary>
        /// Same parsing as the delivery note: dots become commas, read as fr-FR.
        /// </summary>
        private static bool LireNombre(string texte, out double valeur) =>
            double.TryParse(texte.Replace(".", ",").Trim(), NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out valeur);

        /// <summary>
        /// Runs one parameterised non-query on the caller's connection, attached to the caller's
        /// transaction; Microsoft.Data.Sqlite rejects a command that does not carry the open
        /// transaction of its connection.
        /// </summary>
        private static void Executer(SqliteConnection conn, SqliteTransaction transaction, string sql, params (string Nom, object Valeur)[] parametres)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = sql;
            foreach (var (nom, valeur) in parametres) cmd.Parameters.AddWithValue(nom, valeur);
            cmd.ExecuteNonQuery();
        }

        private void BtnEnregistrerPaiement_Click(object sender, RoutedEventArgs e)
        {
            if (GridCredits.SelectedItem is not LivraisonFournisseurModel livraison)
            {
                MessageBox.Show("Veuillez sélectionner une livraison à régler.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CmbPaiement.SelectedIndex == -1)
            {
                MessageBox.Show("Veuillez sélectionner un moyen de paiement.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Rejects unparsable text and zero or negative amounts; "12.500" becomes "12,500" and
            // reads as 12.5, so a dot is always a decimal point here.
            if (!LireNombre(TxtMontantVerse.Text, out double montant) || montant <= 0)
            {
                MessageBox.Show("Veuillez saisir un montant de paiement valide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Paying exactly Reste is accepted and settles the credit in full; only larger amounts
            // are refused.
            if (montant > livraison.Reste)
            {
                MessageBox.Show("Le montant saisi est supérieur au reste à payer.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The combo text is compared below with the exact till label, so only that item counts
            // as a cash outflow.
            string modePaiement = CmbPaiement.Text;
            // One timestamp is shared by the payment row and the till movement, so both rows carry
            // the same time.
            string currentTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using var transaction = conn.BeginTransaction();
            try
            {
                // livraison.Id is the FournisseurFinances row id, and the same id is stored as
                // FinanceId of the payment record.
                Executer(conn, transaction, "UPDATE FournisseurFinances SET TotalVerse = TotalVerse + @montant WHERE Id = @id",
                    ("@montant", montant), ("@id", livraison.Id));
                Executer(conn, transaction, "INSERT INTO FournisseurVersements (FinanceId, DateVersement, Montant, Recepteur) VALUES (@fId, @date, @montant, 'Règlement du crédit')",
                    ("@fId", livraison.Id), ("@date", currentTime), ("@montant", montant));
                // Like the delivery note, only a payment from the till is a cash outflow, so that
                // Suivi Financier takes it off the cash figure.
                if (modePaiement == "Espèces (Caisse)")
                    Executer(conn, transaction, "INSERT INTO MouvementsCaisse (DateMouvement, TypeMouvement, Motif, Montant, ModePaiement) VALUES (@date, 'Sortie', 'Paiement Fournisseur (Crédit)', @montant, @mode)",
                        ("@date", currentTime), ("@montant", montant), ("@mode", modePaiement));

                transaction.Commit();
                MessageBox.Show($"Paiement de {montant:N0} FCFA enregistré pour {livraison.FournisseurNom}.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                // The field is reset and the grids reloaded only after the commit; on failure the
                // typed amount stays in place for another try.
                TxtMontantVerse.Text = "0";
                LoadData();
            }
            catch (Exception ex)
            {
                // The rollback also undoes the TotalVerse increase if a later insert failed, so
                // the total and the payment history move together.
                transaction.Rollback();
                MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnEnregistrerRetour_Click(object sender, RoutedEventArgs e)
        {
            if (GridConsignes.SelectedItem is not ConsigneFournisseurModel consigne)
            {
                MessageBox.Show("Veuillez sélectionner les casiers à rendre.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!LireNombre(TxtCasiersRendus.Text, out double quantite) || quantite <= 0)
            {
                MessageBox.Show("Veuillez saisir une quantité de casiers valide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Restants caps the return: with 10 received and 4 returned, at most 6 can be entered.
            if (quantite > consigne.Restants)
            {
                MessageBox.Show($"Seulement {consigne.Restants} casier(s) {consigne.TypeCasier} sont dus à {consigne.FournisseurNom}.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using var transaction = conn.BeginTransaction();
            try
            {
                // CasiersRendus grows by the returned quantity, which is the value the LoadData
                // filter compares with CasiersRecus.
                Executer(conn, transaction, "UPDATE FournisseurCasiers SET CasiersRendus = CasiersRendus + @qte WHERE Id = @id",
                    ("@qte", quantite), ("@id", consigne.Id));
                // The crates leave the depot's stock, the mirror of what the delivery note adds.
                Executer(conn, transaction, "UPDATE Casiers SET Quantite = Quantite - @qte WHERE Marque = @marque",
                    ("@qte", quantite), ("@marque", consigne.TypeCasier));

                transaction.Commit();
                MessageBox.Show($"{quantite} casier(s) {consigne.TypeCasier} rendu(s) à {consigne.FournisseurNom}.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtCasiersRendus.Text = "0";
                LoadData();
            }
            catch (Exception ex)
            {
                // The rollback reverses both updates together, so the supplier's count and the
                // depot stock stay in step.
                transaction.Rollback();
                MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
