/*
 * A WPF control for ending a cash session: it lists the invoices not yet closed from a SQLite
 * file, lets the user change each one's payment mode and deposit, and saves every row as
 * validated. LoadData fills the invoice list and the session totals in private fields.
 * BtnCloture_Click reads those same fields, writes them into a new Clotures row, and stamps that
 * row's Id into ClotureId on invoices, cash movements and supplier purchases whose ClotureId is 0.
 * The archives tab reads Clotures back, and a double-click opens one closure in a dialog. Each
 * handler opens its own short-lived connection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    // ==========================================
    // CLASSES DE RECEPTION DES DONNEES
    // ==========================================
    public class FinanceModel : INotifyPropertyChanged
    {
        /// <summary>
        /// One invoice row in the sales grid, built by LoadData. Only ModePaiement, Acompte and
        /// IsEditing raise PropertyChanged, so only changes to those three reach bound controls
        /// after the row is created.
        /// </summary>
        public int Id { get; set; }
        public string DateFacture { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public double TotalVente { get; set; }

        private string _modePaiement = string.Empty;
        /// <summary>
        /// Set from the invoice's stored mode, or "Espèces (Caisse)" when that column is NULL.
        /// BtnSave_Click writes it back to the database.
        /// </summary>
        public string ModePaiement
        {
            get => _modePaiement;
            set { _modePaiement = value; OnPropertyChanged(nameof(ModePaiement)); }
        }

        private double _acompte;
        /// <summary>
        /// Amount already paid. CmbMode_SelectionChanged overwrites it for full-payment and credit
        /// modes, and BtnSave_Click recomputes it the same way before writing.
        /// </summary>
        public double Acompte
        {
            get => _acompte;
            set { _acompte = value; OnPropertyChanged(nameof(Acompte)); }
        }

        /// <summary>
        /// Mirrors Factures.EstValide = 1. Only rows with that flag count in the session totals.
        /// </summary>
        public bool EstValide { get; set; }

        // Mode édition pour les lignes non validées
        private bool _isEditing;
        /// <summary>
        /// Set to !EstValide on load and to true by BtnEdit_Click. BtnCloture_Click refuses to
        /// close while any row has it set.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set { _isEditing = value; OnPropertyChanged(nameof(IsEditing)); }
        }

        /// <summary>
        /// Raised only by the three notifying setters above.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One past closure as read by LoadArchives. The Clotures table also has a TotalAchats column,
    /// which is not mapped here.
    /// </summary>
    public class ClotureModel
    {
        public int Id { get; set; }
        public string DateCloture { get; set; } = string.Empty;
        public double TotalCaisse { get; set; }
        public double TotalWave { get; set; }
        public double TotalCredit { get; set; }
        public double ChiffreAffaires { get; set; }
        public double Benefice { get; set; }
    }

    public partial class FinanceView : UserControl
    {
        /// <summary>
        /// Path placed into every connection string. It is set once in the constructor.
        /// </summary>
        private string _dbPath;

        // Variables internes pour stocker les totaux en cours d'affichage
        private double _currentCA = 0;
        /// <summary>
        /// Written by LoadData and read by BtnCloture_Click, so a closure records the totals from
        /// the last load, not a fresh sum.
        /// </summary>
        private double _currentCaisse = 0;
        private double _currentWave = 0;
        private double _currentCredit = 0;
        private double _currentAchats = 0; // Somme des achats fournisseurs

        /// <summary>
        /// Derived from _currentCA in LoadData, never from purchases.
        /// </summary>
        private double _currentBenefice = 0;

        /// <summary>
        /// Bound to GridFinances in the constructor. LoadData clears and refills it in place, so
        /// the binding survives reloads.
        /// </summary>
        public ObservableCollection<FinanceModel> FinancesList { get; set; }
        public ObservableCollection<ClotureModel> ArchivesList { get; set; }

        /// <summary>
        /// The order of steps matters: the collections must exist and be bound before LoadData
        /// fills them, and the schema step runs before the first query touches ClotureId or
        /// EstValide.
        /// </summary>
        public FinanceView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            FinancesList = new ObservableCollection<FinanceModel>();
            ArchivesList = new ObservableCollection<ClotureModel>();
            GridFinances.ItemsSource = FinancesList;
            GridArchives.ItemsSource = ArchivesList;

            InitializeDatabase();
            LoadData();

            // Reloads the list and totals whenever visibility changes and Visibility is Visible,
            // so invoices added elsewhere appear when the view is shown again.
            this.IsVisibleChanged += (s, e) =>
            {
                if (this.Visibility == Visibility.Visible)
                {
                    LoadData();
                }
            };
        }

        /// <summary>
        /// Creates the Clotures and MouvementsCaisse tables if needed. It then adds the ClotureId
        /// and EstValide columns to existing tables.
        /// </summary>
        private void InitializeDatabase()
        {
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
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
                        
                        -- S'assurer que MouvementsCaisse existe bien
                        CREATE TABLE IF NOT EXISTS MouvementsCaisse (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DateMouvement TEXT,
                            TypeMouvement TEXT,
                            Motif TEXT,
                            Montant REAL,
                            ModePaiement TEXT,
                            ClotureId INTEGER DEFAULT 0
                        );
                    ";
                    cmd.ExecuteNonQuery();

                    // SQLite has no ADD COLUMN IF NOT EXISTS, so each ALTER throws once the column
                    // exists. Swallowing the error lets this run at every start; it also hides the
                    // error when the table itself is absent.
                    try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN ClotureId INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
                    try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN EstValide INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
                    try { cmd.CommandText = "ALTER TABLE MouvementsCaisse ADD COLUMN ClotureId INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
                    try { cmd.CommandText = "ALTER TABLE FournisseurFinances ADD COLUMN ClotureId INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }

                    try
                    {
                        // Attaches rows flagged with IsCloture = 1 but still at ClotureId 0 to the
                        // newest closure, so they drop out of the open session. Any error, such as
                        // a missing IsCloture column, is ignored.
                        cmd.CommandText = "UPDATE Factures SET ClotureId = (SELECT MAX(Id) FROM Clotures) WHERE IsCloture = 1 AND ClotureId = 0;";
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Rebuilds both the grid and the six totals from scratch. It is called at construction, on
        /// becoming visible, and after a save or a closure.
        /// </summary>
        private void LoadData()
        {
            // Clearing first and zeroing the totals keeps repeated calls from duplicating rows or
            // adding sums on top of old ones.
            FinancesList.Clear();

            _currentCA = 0; _currentCaisse = 0; _currentWave = 0; _currentCredit = 0; _currentAchats = 0; _currentBenefice = 0;

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // One row per open invoice. The LEFT JOIN keeps invoices with no detail lines,
                    // and GROUP_CONCAT joins each product as "name (qty)" separated by commas. Its
                    // result is NULL when there are no details, which becomes "" below.
                    cmd.CommandText = @"
                        SELECT 
                            f.Id, f.DateFacture, f.ClientNom, f.Total, f.ModePaiement, f.MontantVerse, f.ResteAPayer,
                            GROUP_CONCAT(d.NomProduit || ' (' || d.Quantite || ')', ', ') AS Details,
                            f.EstValide
                        FROM Factures f
                        LEFT JOIN FactureDetails d ON f.Id = d.FactureId
                        WHERE f.ClotureId = 0
                        GROUP BY f.Id
                        ORDER BY f.Id DESC";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column indexes follow the SELECT order: 3 is Total, 4 is
                            // ModePaiement, 5 is MontantVerse and 8 is EstValide. Index 6
                            // (ResteAPayer) is read but unused here.
                            string mode = reader.IsDBNull(4) ? "Espèces (Caisse)" : reader.GetString(4);
                            double total = reader.IsDBNull(3) ? 0 : reader.GetDouble(3);
                            double acompte = reader.IsDBNull(5) ? 0 : reader.GetDouble(5);
                            // Only a stored 1 counts as validated. NULL or any other integer
                            // leaves the row editable.
                            bool valide = !reader.IsDBNull(8) && reader.GetInt32(8) == 1;

                            // The date keeps only the text before the first space, which drops a
                            // time part. A validated row starts out locked, an unvalidated one in
                            // edit mode.
                            FinancesList.Add(new FinanceModel
                            {
                                Id = reader.GetInt32(0),
                                DateFacture = reader.IsDBNull(1) ? "" : reader.GetString(1).Split(' ')[0],
                                Client = reader.IsDBNull(2) ? "Inconnu" : reader.GetString(2),
                                TotalVente = total,
                                ModePaiement = mode,
                                Acompte = acompte,
                                Details = reader.IsDBNull(7) ? "" : reader.GetString(7),
                                EstValide = valide,
                                IsEditing = !valide
                            });
                        }
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    // The totals use only validated open invoices, grouped by payment mode. So an
                    // invoice shown in the grid but not yet saved adds nothing to the totals.
                    cmd.CommandText = @"
                        SELECT 
                            ModePaiement, SUM(Total), SUM(MontantVerse), SUM(ResteAPayer) 
                        FROM Factures 
                        WHERE ClotureId = 0 AND EstValide = 1 
                        GROUP BY ModePaiement";

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string mode = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            double totalSum = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                            double acompteSum = reader.IsDBNull(2) ? 0 : reader.GetDouble(2);
                            double resteSum = reader.IsDBNull(3) ? 0 : reader.GetDouble(3);

                            // The turnover counts the full invoice total whatever the mode, while
                            // cash and Wave count only what was paid. Example: a 10000 invoice in
                            // a Wave mode with 10000 paid adds 10000 to both the turnover and the
                            // Wave total.
                            _currentCA += totalSum;
                            // Matching is by substring, and cash is tested first. A mode
                            // containing neither word adds to no paid bucket, but its remainder
                            // still counts below.
                            if (mode.Contains("Espèces")) _currentCaisse += acompteSum;
                            else if (mode.Contains("Wave")) _currentWave += acompteSum;
                            // Unpaid remainders from every mode add up to the credit total.
                            _currentCredit += resteSum;
                        }
                    }
                }

                // Retirer les décaissements espèces du solde caisse affiché
                using (var cmdSortieAffiche = conn.CreateCommand())
                {
                    // Only outgoing movements whose mode contains the cash word are subtracted.
                    // Entries and non-cash outflows leave the displayed cash balance unchanged.
                    cmdSortieAffiche.CommandText = "SELECT SUM(Montant) FROM MouvementsCaisse WHERE ClotureId = 0 AND TypeMouvement = 'Sortie' AND ModePaiement LIKE '%Espèces%'";
                    object? sumSortieObj = cmdSortieAffiche.ExecuteScalar();
                    // SUM over no rows yields NULL, which arrives as DBNull, so an empty table
                    // gives 0 here instead of a cast error. The same guard is used for purchases
                    // below.
                    double totalSortieEspecesAffiche = (sumSortieObj != DBNull.Value && sumSortieObj != null) ? Convert.ToDouble(sumSortieObj) : 0;
                    _currentCaisse -= totalSortieEspecesAffiche;
                }

                // Récupérer le total des achats fournisseurs non clôturés
                using (var cmdAchats = conn.CreateCommand())
                {
                    // All open supplier purchases count here, with no validation filter.
                    cmdAchats.CommandText = "SELECT SUM(MontantTotal) FROM FournisseurFinances WHERE ClotureId = 0";
                    object? sumObj = cmdAchats.ExecuteScalar();
                    _currentAchats = (sumObj != DBNull.Value && sumObj != null) ? Convert.ToDouble(sumObj) : 0;
                }
            }

            // CALCUL DU BENEFICE (Marge estimée à 20% du CA)
            _currentBenefice = _currentCA * 0.20;

            // N0 rounds to whole units with the current culture's group separator.
            TxtCA.Text = $"{_currentCA:N0} FCFA";
            TxtTotalCaisse.Text = $"{_currentCaisse:N0} FCFA";
            TxtTotalWave.Text = $"{_currentWave:N0} FCFA";
            TxtTotalCredit.Text = $"{_currentCredit:N0} FCFA";
            TxtAchats.Text = $"{_currentAchats:N0} FCFA";
            TxtBenefice.Text = $"{_currentBenefice:N0} FCFA";
        }

        /// <summary>
        /// Closes the session in one transaction, after two gates: every listed invoice must be
        /// saved and locked, and the user must confirm.
        /// </summary>
        private void BtnCloture_Click(object sender, RoutedEventArgs e)
        {
            // Vérification stricte de validation des ventes, y compris celles rouvertes avec "Modifier" (les achats n'ont pas besoin de validation manuelle de l'utilisateur)
            bool all = true;
            // Fails if any row is either unvalidated in the database or reopened for editing, even
            // when nothing in it changed.
            foreach (var fin in FinancesList) { if (!fin.EstValide || fin.IsEditing) { all = false; break; } }

            if (!all)
            {
                MessageBox.Show("Veuillez enregistrer (valider) toutes les modifications des ventes en cours avant de clôturer la caisse.", "Validation requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These figures come from the fields LoadData last set. The insert below writes the
            // same values, so what the user confirms is what gets archived.
            string msg = $"Confirmez-vous la clôture de la caisse ?\n\n" +
                         $"Espèces en caisse : {_currentCaisse:N0} FCFA\n" +
                         $"Wave : {_currentWave:N0} FCFA\n" +
                         $"Achats de la session : {_currentAchats:N0} FCFA\n" +
                         $"Chiffre d'Affaires : {_currentCA:N0} FCFA";

            if (MessageBox.Show(msg, "Clôture de Caisse", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    conn.Open();
                    // Everything runs in one transaction, so either the closure row and all three
                    // ClotureId updates are kept, or none of them are.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            long clotureId;
                            using (var cmdInsert = conn.CreateCommand())
                            {
                                cmdInsert.Transaction = transaction;
                                // The trailing SELECT returns the new row's Id through
                                // ExecuteScalar in the same command. The date is stored as text in
                                // the pattern given below.
                                cmdInsert.CommandText = @"INSERT INTO Clotures (DateCloture, TotalCaisse, TotalWave, TotalCredit, ChiffreAffaires, TotalAchats, Benefice) 
                                                    VALUES (@date, @caisse, @wave, @credit, @ca, @achats, @benef);
                                                    SELECT last_insert_rowid();";
                                cmdInsert.Parameters.AddWithValue("@date", DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                                cmdInsert.Parameters.AddWithValue("@caisse", _currentCaisse);
                                cmdInsert.Parameters.AddWithValue("@wave", _currentWave);
                                cmdInsert.Parameters.AddWithValue("@credit", _currentCredit);
                                cmdInsert.Parameters.AddWithValue("@ca", _currentCA);
                                cmdInsert.Parameters.AddWithValue("@achats", _currentAchats);
                                cmdInsert.Parameters.AddWithValue("@benef", _currentBenefice);

                                // SQLite integers come back as Int64, which is why the result is
                                // cast to long.
                                clotureId = (long)cmdInsert.ExecuteScalar()!;
                            }

                            using (var cmdMajFactures = conn.CreateCommand())
                            {
                                cmdMajFactures.Transaction = transaction;
                                // Stamps every open invoice with the new closure id, which removes
                                // it from LoadData's WHERE ClotureId = 0 queries.
                                cmdMajFactures.CommandText = "UPDATE Factures SET ClotureId = @cId WHERE ClotureId = 0";
                                cmdMajFactures.Parameters.AddWithValue("@cId", clotureId);
                                cmdMajFactures.ExecuteNonQuery();
                            }

                            using (var cmdMajMouvements = conn.CreateCommand())
                            {
                                cmdMajMouvements.Transaction = transaction;
                                // All open cash movements are stamped, not only the cash outflows
                                // that affected the balance.
                                cmdMajMouvements.CommandText = "UPDATE MouvementsCaisse SET ClotureId = @cId WHERE ClotureId = 0";
                                cmdMajMouvements.Parameters.AddWithValue("@cId", clotureId);
                                cmdMajMouvements.ExecuteNonQuery();
                            }

                            // Clôturer aussi les achats fournisseurs de la session
                            using (var cmdMajAchats = conn.CreateCommand())
                            {
                                cmdMajAchats.Transaction = transaction;
                                cmdMajAchats.CommandText = "UPDATE FournisseurFinances SET ClotureId = @cId WHERE ClotureId = 0";
                                cmdMajAchats.Parameters.AddWithValue("@cId", clotureId);
                                cmdMajAchats.ExecuteNonQuery();
                            }

                            // Commit comes before the success message and reload, so the reload
                            // sees an empty open session with every total at 0.
                            transaction.Commit();
                            MessageBox.Show("Caisse clôturée avec succès !", "Clôture Terminée", MessageBoxButton.OK, MessageBoxImage.Information);
                            LoadData();
                        }
                        catch (Exception ex)
                        {
                            // On any failure the transaction is undone, and the open session, its
                            // rows and its totals stay as they were.
                            transaction.Rollback();
                            MessageBox.Show("Erreur lors de la clôture : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Styles the sales tab as active and the archives tab as inactive. It shows the invoice
        /// grid, the action panel and the close button, and does not reload data.
        /// </summary>
        private void TabVentes_Click(object sender, MouseButtonEventArgs e)
        {
            TabVentes.BorderThickness = new Thickness(0, 0, 0, 2);
            TxtTabVentes.Foreground = System.Windows.Media.Brushes.White;
            TxtTabVentes.FontWeight = FontWeights.Bold;

            TabArchives.BorderThickness = new Thickness(0);
            // The grey for the inactive tab label is parsed from a hex string on each click.
            TxtTabArchives.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabArchives.FontWeight = FontWeights.Normal;

            GridFinances.Visibility = Visibility.Visible;
            GridArchives.Visibility = Visibility.Collapsed;
            PanelActions.Visibility = Visibility.Visible;
            BtnCloturer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The mirror of TabVentes_Click. It also sets the active border colour and hides the close
        /// controls, so a closure cannot start from the archives view.
        /// </summary>
        private void TabArchives_Click(object sender, MouseButtonEventArgs e)
        {
            TabArchives.BorderThickness = new Thickness(0, 0, 0, 2);
            TabArchives.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4DA8DA"));
            TxtTabArchives.Foreground = System.Windows.Media.Brushes.White;
            TxtTabArchives.FontWeight = FontWeights.Bold;

            TabVentes.BorderThickness = new Thickness(0);
            TxtTabVentes.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabVentes.FontWeight = FontWeights.Normal;

            GridFinances.Visibility = Visibility.Collapsed;
            GridArchives.Visibility = Visibility.Visible;
            PanelActions.Visibility = Visibility.Collapsed;
            BtnCloturer.Visibility = Visibility.Collapsed;

            // Archives are reloaded on every switch to this tab, so a closure made just before
            // shows up at once.
            LoadArchives();
        }

        /// <summary>
        /// Refills ArchivesList from Clotures, newest first. NULL amounts become 0 and a NULL date
        /// becomes "".
        /// </summary>
        private void LoadArchives()
        {
            ArchivesList.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The column order here fixes the indexes 0–6 read below. TotalAchats is not
                    // selected.
                    cmd.CommandText = "SELECT Id, DateCloture, ChiffreAffaires, TotalCaisse, TotalWave, TotalCredit, Benefice FROM Clotures ORDER BY Id DESC";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ArchivesList.Add(new ClotureModel
                            {
                                Id = reader.GetInt32(0),
                                DateCloture = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                ChiffreAffaires = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                                TotalCaisse = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                                TotalWave = reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
                                TotalCredit = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                                Benefice = reader.IsDBNull(6) ? 0 : reader.GetDouble(6)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless a ClotureModel row is selected, e.g. a double-click on a header or
        /// empty space.
        /// </summary>
        private void GridArchives_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridArchives.SelectedItem is ClotureModel selected)
            {
                // The dialog is modal and owned by the window that hosts this control. It receives
                // the database path, closure id and date text.
                new ClotureDetailWindow(_dbPath, selected.Id, selected.DateCloture) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }

        /// <summary>
        /// Reopens a locked row. The Button's DataContext is the grid row's FinanceModel, so the
        /// change affects only that invoice.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is FinanceModel item)
            {
                // Saving is then required again before BtnCloture_Click will allow a closure.
                item.IsEditing = true;
            }
        }

        /// <summary>
        /// Pre-fills the deposit when the mode changes. The setter raises PropertyChanged, so a
        /// bound deposit cell updates at once.
        /// </summary>
        private void CmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cmb && cmb.DataContext is FinanceModel item)
            {
                if (cmb.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The combo items' Content is compared as text, so these literals must match
                    // the item labels exactly.
                    string modeVal = selectedItem.Content.ToString() ?? "";
                    // Full-payment modes set the deposit to the invoice total, and the credit mode
                    // sets it to 0. Any other label leaves the typed deposit as it is.
                    if (modeVal == "Espèces (Caisse)" || modeVal == "Wave")
                    {
                        item.Acompte = item.TotalVente;
                    }
                    else if (modeVal == "Crédit (Non Payé)")
                    {
                        item.Acompte = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every row in the list, not only the edited ones, and marks each as validated, all
        /// within one transaction.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // Each row gets its own parameterised UPDATE on the shared connection and
                        // transaction.
                        foreach (var item in FinancesList)
                        {
                            // A null mode falls back to the cash label, which then counts as fully
                            // paid.
                            string mode = item.ModePaiement ?? "Espèces (Caisse)";
                            double v = item.Acompte;
                            // Substring rules as in LoadData. A mode containing "Wave" or
                            // "Espèces" is paid in full, and one containing "Crédit" pays 0. For
                            // example, a 10000 invoice on credit saves 0 paid and 10000 remaining.
                            if (mode.Contains("Wave") || mode.Contains("Espèces")) v = item.TotalVente;
                            else if (mode.Contains("Crédit")) v = 0;

                            // For other modes the typed deposit is kept. With a 10000 total, a
                            // deposit of 4000 leaves 6000. A deposit of 12000 gives −2000, which
                            // is clamped to 0, while the 12000 is still stored as paid.
                            double reste = item.TotalVente - v;
                            if (reste < 0) reste = 0;

                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // Sets EstValide = 1 for each row, which is what lets the row
                                // count in the totals and pass the closure check.
                                cmd.CommandText = "UPDATE Factures SET ModePaiement = @mode, MontantVerse = @verse, ResteAPayer = @reste, EstValide = 1 WHERE Id = @id";
                                cmd.Parameters.AddWithValue("@mode", mode);
                                cmd.Parameters.AddWithValue("@verse", v);
                                cmd.Parameters.AddWithValue("@reste", reste);
                                cmd.Parameters.AddWithValue("@id", item.Id);
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // The commit makes all rows valid together. A failure on any row rolls
                        // back the whole batch.
                        transaction.Commit();
                        MessageBox.Show("Validation réussie : Les statuts de paiement ont été mis à jour et verrouillés.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                        // After the reload every row is read as validated, so IsEditing goes back
                        // to false and closure becomes possible.
                        LoadData();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back leaves every invoice in its previous state. The on-screen
                        // edits stay in the list for another try.
                        transaction.Rollback();
                        MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
