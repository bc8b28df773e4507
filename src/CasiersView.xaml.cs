/*
 * Keeps a SQLite ledger of crates (casiers) that clients owe and shows it in three tab views: a
 * returns-entry grid, a read-only balance grid and a history of returns. The constructor creates
 * the tables if needed and fills every bound collection through LoadData. Each tab click reloads
 * only its own view. Both grids are client-by-crate matrices, and each row's Cellules list follows
 * the same order as the column collection, so each cell sits under its column header. Validating
 * the entry grid writes debt reductions, stock increases and history rows in one transaction, then
 * reloads everything.
 */
using System; 
using System.Collections.Generic; 
using System.Collections.ObjectModel; 
using System.Linq; 
using System.Windows; 
using System.Windows.Controls; 
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite; 
using System.Windows.Input;

namespace IxmeVo 
{ 
    public partial class CasiersView : UserControl, INotifyPropertyChanged 
    { 
        /// <summary>
        /// SQLite file path used to build a new connection for every load and save. It is set once
        /// in the constructor.
        /// </summary>
        private string _dbPath; 
        public ObservableCollection<HistoriqueCasierModel> HistoriqueRetours { get; set; } 
        /// <summary>
        /// Column headers for the entry grid. They are filled in the same Marque order as the cells
        /// of each LigneSaisie.
        /// </summary>
        public ObservableCollection<ColonneCasier> ColonnesCasiersSaisie { get; set; } 
        public ObservableCollection<LigneSaisie> LignesSaisie { get; set; } 
        public ObservableCollection<ColonneCasier> ColonnesCasiersBilan { get; set; } 
        public ObservableCollection<LigneBilan> LignesBilan { get; set; } 

        /// <summary>
        /// DataContext is the control itself, so XAML bindings resolve to the public collections
        /// below. The collections are created before InitializeDatabase and LoadData because the
        /// loaders call Clear and Add on them and would throw on null.
        /// </summary>
        public CasiersView(string dbPath) 
        { 
            InitializeComponent(); 
            this.DataContext = this; 
            _dbPath = dbPath; 

            HistoriqueRetours = new ObservableCollection<HistoriqueCasierModel>(); 
            
            // Initialisation pour éviter les plantages
            ColonnesCasiersSaisie = new ObservableCollection<ColonneCasier>(); 
            LignesSaisie = new ObservableCollection<LigneSaisie>(); 
            ColonnesCasiersBilan = new ObservableCollection<ColonneCasier>(); 
            LignesBilan = new ObservableCollection<LigneBilan>(); 
            
            // The history grid is wired to its collection directly in code, not through a binding.
            GridHistorique.ItemsSource = HistoriqueRetours; 

            // The tables must exist before LoadData queries them. On a new file the loaders find
            // no crates and return early, leaving the grids empty.
            InitializeDatabase(); 
            LoadData(); 
        } 

        private void InitializeDatabase() 
        { 
            using (var conn = new SqliteConnection($"Data Source={_dbPath}")) 
            { 
                conn.Open(); 
                using (var cmd = conn.CreateCommand()) 
                { 
                    // Every statement uses IF NOT EXISTS, so running this on each construction
                    // leaves existing data untouched. Casiers holds physical stock per brand,
                    // DettesCasiers holds debt lines per client and crate, Tiers holds client
                    // names and HistoriqueCasiers gets one row per recorded movement.
                    cmd.CommandText = @" 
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
                        CREATE TABLE IF NOT EXISTS Tiers (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Nom TEXT,
                            TypeTier TEXT
                        );
                        CREATE TABLE IF NOT EXISTS HistoriqueCasiers ( 
                            Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                            DateMvt TEXT, 
                            ClientNom TEXT, 
                            Marque TEXT, 
                            Quantite REAL, 
                            TypeMvt TEXT 
                        ); 
                    "; 
                    cmd.ExecuteNonQuery(); 
                } 
            } 
        } 

        /// <summary>
        /// Reloads all three views. It runs at startup and after a committed validation, so
        /// displayed balances match the database.
        /// </summary>
        private void LoadData() 
        { 
            LoadSaisieRetours(); 
            LoadBilanGlobal(); 
            LoadHistorique(); 
        } 

        #region LOGIQUE SAISIE RETOUR 

        /// <summary>
        /// Builds the entry matrix in three steps: crate columns sorted by brand, then clients with
        /// at least one positive client debt line, then one cell per client and crate holding the
        /// summed debt. With no crates it returns right after the column query, so both collections
        /// stay empty after the Clear calls.
        /// </summary>
        private void LoadSaisieRetours() 
        { 
            ColonnesCasiersSaisie.Clear(); 
            LignesSaisie.Clear(); 

            using (var conn = new SqliteConnection($"Data Source={_dbPath}")) 
            { 
                conn.Open(); 

                // 1. Charger les colonnes (Casiers commerciaux)
                var casiers = new List<CasierModel>(); 
                using (var cmdCol = conn.CreateCommand()) 
                { 
                    cmdCol.CommandText = "SELECT Id, Marque FROM Casiers ORDER BY Marque"; 
                    using (var r = cmdCol.ExecuteReader()) 
                    { 
                        while (r.Read()) 
                        { 
                            casiers.Add(new CasierModel { Id = r.GetInt32(0), NomCasier = r.GetString(1) }); 
                            // The header adds a second line naming the cell's two values, owed and
                            // returned.
                            ColonnesCasiersSaisie.Add(new ColonneCasier { CasierId = r.GetInt32(0), HeaderText = r.GetString(1) + "\n(Dû / Rendu)" }); 
                        } 
                    } 
                } 

                if (casiers.Count == 0) return; // Pas de casiers, inutile de chercher les clients

                // 2. Charger les tiers (on utilise .GetString(1) pour le Nom, plus directement l'Id)
                var tiers = new List<TierSimpleModel>(); 
                using (var cmdTiers = conn.CreateCommand()) 
                { 
                    // DISTINCT collapses a client with several positive debt lines into a single
                    // row. The inner join also drops Tiers entries that have no matching debt
                    // line.
                    cmdTiers.CommandText = @" 
                        SELECT DISTINCT t.Id, t.Nom 
                        FROM Tiers t 
                        INNER JOIN DettesCasiers d ON t.Id = d.TierId 
                        WHERE d.QuantiteDue > 0 AND d.TypeTier = 'Client' 
                        ORDER BY t.Nom"; 
                        
                    using (var r = cmdTiers.ExecuteReader()) 
                    { 
                        while (r.Read()) 
                        { 
                            tiers.Add(new TierSimpleModel { Id = r.GetInt32(0), Nom = r.GetString(1) }); 
                        } 
                    } 
                } 

                // 3. Construire la matrice croisée
                foreach (var tier in tiers) 
                { 
                    var ligne = new LigneSaisie { TierId = tier.Id, ClientNom = tier.Nom }; 
                    bool aUneDette = false; 

                    // A cell is added for every crate, even when nothing is owed, so each row has
                    // exactly as many cells as there are columns, in the same order.
                    foreach (var casier in casiers) 
                    { 
                        // Requête ultra légère et directe pour cette case
                        double quantiteDue = 0; 
                        using (var cmdCell = conn.CreateCommand()) 
                        { 
                            // SUM over no matching rows gives NULL, which the check below turns
                            // into 0. Several debt lines for the same client and crate are added
                            // together: lines of 3 and 5 give 8.
                            cmdCell.CommandText = "SELECT SUM(QuantiteDue) FROM DettesCasiers WHERE TierId = @tId AND CasierId = @cId AND TypeTier = 'Client'"; 
                            cmdCell.Parameters.AddWithValue("@tId", tier.Id); // L'Id est un INT, beaucoup plus fiable que le texte
                            cmdCell.Parameters.AddWithValue("@cId", casier.Id); 
                            var resultatCell = cmdCell.ExecuteScalar(); 
                            
                            if (resultatCell != DBNull.Value && resultatCell != null) 
                            { 
                                quantiteDue = Convert.ToDouble(resultatCell); 
                            } 
                        } 
                        
                        // A row is kept only if at least one cell total is positive. Rows whose
                        // sums are all zero or negative are dropped.
                        if (quantiteDue > 0) aUneDette = true; 

                        ligne.Cellules.Add(new CelluleSaisie 
                        { 
                            CasierId = casier.Id, 
                            NomCasier = casier.NomCasier, 
                            QuantiteDue = quantiteDue 
                        }); 
                    } 

                    if (aUneDette) LignesSaisie.Add(ligne); 
                } 
            } 
        } 

        /// <summary>
        /// Applies every typed return in one transaction. For each cell with a positive parsed
        /// quantity, it lowers the client's debt lines, adds the quantity to crate stock and logs a
        /// history row. A quantity above what is owed rolls back everything already applied in this
        /// click and stops. The transaction commits only if at least one return was written;
        /// otherwise, or on any exception, it is rolled back.
        /// </summary>
        private void BtnValiderMatrice_Click(object sender, RoutedEventArgs e) 
        { 
            using (var conn = new SqliteConnection($"Data Source={_dbPath}")) 
            { 
                conn.Open(); 
                using (var trans = conn.BeginTransaction()) 
                { 
                    try 
                    { 
                        int operationsEffectuees = 0; 
                        // Taken once, so every history row from the same validation carries the
                        // same timestamp.
                        string dateMvt = DateTime.Now.ToString("dd/MM/yyyy HH:mm"); 

                        // Iterates over a copy of the rows, so the loop does not enumerate the
                        // bound collection itself.
                        foreach (var ligne in LignesSaisie.ToList()) 
                        { 
                            foreach (var cellule in ligne.Cellules) 
                            { 
                                // Dots become commas before parsing with the French culture, so
                                // "2.5" and "2,5" both read as 2.5. Text that still fails to
                                // parse, including the empty default, is skipped without any
                                // message.
                                if (double.TryParse(cellule.RenduTexte.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out double qteRendue)) 
                                { 
                                    // Zero and negative entries are ignored and don't count as an
                                    // operation.
                                    if (qteRendue > 0) 
                                    { 
                                        // Vérification de sécurité : impossible de rendre plus qu'on a
                                        if (qteRendue > cellule.QuantiteDue) 
                                        { 
                                            // QuantiteDue is the total loaded with the grid. It is
                                            // not re-read from the database inside this
                                            // transaction.
                                            MessageBox.Show($"Le client {ligne.ClientNom} tente de rendre {qteRendue} alors qu'il n'en doit que {cellule.QuantiteDue}.", "Action bloquée", MessageBoxButton.OK, MessageBoxImage.Warning); 
                                            trans.Rollback(); 
                                            return; 
                                        } 

                                        // Décrément dans la base client : le retour solde les dettes les plus anciennes d'abord,
                                        // une seule fois sur la somme des lignes (cumul par Id)
                                        using (var cmdCli = conn.CreateCommand()) 
                                        { 
                                            cmdCli.Transaction = trans; 
                                            // Pays off the oldest debt lines first. The subquery
                                            // computes a running total by Id over the positive
                                            // lines, and each line becomes MIN(its amount, MAX(0,
                                            // running total - returned)). Example: lines of 3 and
                                            // 5 with a return of 4 give running totals 3 and 8.
                                            // The first line becomes MIN(3, 0) = 0 and the second
                                            // MIN(5, 4) = 4, so 4 remains owed, which is 8 - 4.
                                            cmdCli.CommandText = @" 
                                                UPDATE DettesCasiers 
                                                SET QuantiteDue = MIN(QuantiteDue, MAX(0, c.Cumul - @qte))
                                                FROM (SELECT Id, SUM(QuantiteDue) OVER (ORDER BY Id) AS Cumul FROM DettesCasiers
                                                      WHERE TierId = @tId AND CasierId = @cId AND TypeTier = 'Client' AND QuantiteDue > 0) AS c
                                                WHERE DettesCasiers.Id = c.Id;
                                            "; 
                                            cmdCli.Parameters.AddWithValue("@qte", qteRendue); 
                                            cmdCli.Parameters.AddWithValue("@tId", ligne.TierId); // On utilise l'entier strict
                                            cmdCli.Parameters.AddWithValue("@cId", cellule.CasierId); 
                                            cmdCli.ExecuteNonQuery(); 
                                        } 

                                        // Liaison au stock global (On récupère les casiers physiques)
                                        using (var cmdStock = conn.CreateCommand()) 
                                        { 
                                            cmdStock.Transaction = trans; 
                                            // Returned crates go back into physical stock for that
                                            // crate Id.
                                            cmdStock.CommandText = "UPDATE Casiers SET Quantite = Quantite + @qte WHERE Id = @cId"; 
                                            cmdStock.Parameters.AddWithValue("@qte", qteRendue); 
                                            cmdStock.Parameters.AddWithValue("@cId", cellule.CasierId); 
                                            cmdStock.ExecuteNonQuery(); 
                                        } 

                                        // Ajout à l'historique 
                                        using (var cmdHist = conn.CreateCommand()) 
                                        { 
                                            cmdHist.Transaction = trans; 
                                            // The brand name is stored as text, so history rows
                                            // can be listed without a join.
                                            cmdHist.CommandText = "INSERT INTO HistoriqueCasiers (DateMvt, ClientNom, Marque, Quantite, TypeMvt) VALUES (@date, @nom, @marque, @qte, 'Retour')"; 
                                            cmdHist.Parameters.AddWithValue("@date", dateMvt); 
                                            cmdHist.Parameters.AddWithValue("@nom", ligne.ClientNom); 
                                            cmdHist.Parameters.AddWithValue("@marque", cellule.NomCasier); // Utile pour l'affichage rapide
                                            cmdHist.Parameters.AddWithValue("@qte", qteRendue); 
                                            cmdHist.ExecuteNonQuery(); 
                                        } 

                                        operationsEffectuees++; 
                                    } 
                                } 
                            } 
                        } 

                        // The grid is reloaded only after a commit, so typed values are cleared
                        // only when returns were actually saved.
                        if (operationsEffectuees > 0) 
                        { 
                            trans.Commit(); 
                            MessageBox.Show($"{operationsEffectuees} retour(s) enregistré(s) avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information); 
                            LoadData(); // Recharge les matrices et les soldes mis à jour
                        } 
                        else 
                        { 
                            trans.Rollback(); 
                            MessageBox.Show("Vous n'avez tapé aucune quantité à rendre.", "Information", MessageBoxButton.OK, MessageBoxImage.Information); 
                        } 
                    } 
                    catch (Exception ex) 
                    { 
                        // Any database or conversion error undoes the returns already applied in
                        // this click. No reload occurs, so the grid keeps the typed values.
                        trans.Rollback(); 
                        MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); 
                    } 
                } 
            } 
        } 
        #endregion 

        #region LOGIQUE BILAN GLOBAL 
        /// <summary>
        /// Builds the same matrix as LoadSaisieRetours, but headers show only the brand and cells
        /// carry just the summed debt, with no entry field.
        /// </summary>
        private void LoadBilanGlobal() 
        { 
            ColonnesCasiersBilan.Clear(); 
            LignesBilan.Clear(); 

            using (var conn = new SqliteConnection($"Data Source={_dbPath}")) 
            { 
                conn.Open(); 

                var casiers = new List<CasierModel>(); 
                using (var cmdCol = conn.CreateCommand()) 
                { 
                    cmdCol.CommandText = "SELECT Id, Marque FROM Casiers ORDER BY Marque"; 
                    using (var r = cmdCol.ExecuteReader()) 
                    { 
                        while (r.Read()) 
                        { 
                            casiers.Add(new CasierModel { Id = r.GetInt32(0), NomCasier = r.GetString(1) }); 
                            ColonnesCasiersBilan.Add(new ColonneCasier { CasierId = r.GetInt32(0), HeaderText = r.GetString(1) }); 
                        } 
                    } 
                } 

                if (casiers.Count == 0) return;

                var tiers = new List<TierSimpleModel>(); 
                using (var cmdTiers = conn.CreateCommand()) 
                { 
                    cmdTiers.CommandText = @" 
                        SELECT DISTINCT t.Id, t.Nom 
                        FROM Tiers t 
                        INNER JOIN DettesCasiers d ON t.Id = d.TierId 
                        WHERE d.QuantiteDue > 0 AND d.TypeTier = 'Client' 
                        ORDER BY t.Nom"; 
                        
                    using (var r = cmdTiers.ExecuteReader()) 
                    { 
                        while (r.Read()) 
                        { 
                            tiers.Add(new TierSimpleModel { Id = r.GetInt32(0), Nom = r.GetString(1) }); 
                        } 
                    } 
                } 

                foreach (var tier in tiers) 
                { 
                    var ligne = new LigneBilan { TierId = tier.Id, ClientNom = tier.Nom }; 
                    bool aUneDette = false; 

                    foreach (var casier in casiers) 
                    { 
                        double quantiteDue = 0; 
                        using (var cmdCell = conn.CreateCommand()) 
                        { 
                            cmdCell.CommandText = "SELECT SUM(QuantiteDue) FROM DettesCasiers WHERE TierId = @tId AND CasierId = @cId AND TypeTier = 'Client'"; 
                            cmdCell.Parameters.AddWithValue("@tId", tier.Id);
                            cmdCell.Parameters.AddWithValue("@cId", casier.Id); 
                            var resultatCell = cmdCell.ExecuteScalar(); 
                            
                            if (resultatCell != DBNull.Value && resultatCell != null) 
                            { 
                                quantiteDue = Convert.ToDouble(resultatCell); 
                            } 
                        } 
                        
                        if (quantiteDue > 0) aUneDette = true; 

                        // Cells carry no crate Id. A cell is matched to its column only by its
                        // position in the list.
                        ligne.Cellules.Add(new CelluleBilan 
                        { 
                            QuantiteDue = quantiteDue 
                        }); 
                    } 

                    if (aUneDette) LignesBilan.Add(ligne); 
                } 
            } 
        } 
        #endregion 

        #region LOGIQUE HISTORIQUE 
        /// <summary>
        /// Lists only movements of type 'Retour', newest first. It orders by Id rather than DateMvt
        /// because dd/MM/yyyy text does not sort chronologically. NULL columns become empty text or
        /// 0.
        /// </summary>
        private void LoadHistorique() 
        { 
            HistoriqueRetours.Clear(); 

            using (var conn = new SqliteConnection($"Data Source={_dbPath}")) 
            { 
                conn.Open(); 
                using (var cmd = conn.CreateCommand()) 
                { 
                    cmd.CommandText = "SELECT DateMvt, ClientNom, Marque, Quantite FROM HistoriqueCasiers WHERE TypeMvt = 'Retour' ORDER BY Id DESC"; 
                    using (var r = cmd.ExecuteReader()) 
                    { 
                        while (r.Read()) 
                        { 
                            HistoriqueRetours.Add(new HistoriqueCasierModel 
                            { 
                                DateMvt = r.IsDBNull(0) ? "" : r.GetString(0), 
                                ClientNom = r.IsDBNull(1) ? "" : r.GetString(1), 
                                Marque = r.IsDBNull(2) ? "" : r.GetString(2), 
                                Quantite = r.IsDBNull(3) ? 0 : r.GetDouble(3) 
                            }); 
                        } 
                    } 
                } 
            } 
        } 
        #endregion 

        #region GESTION DES ONGLETS (UI) 
        /// <summary>
        /// Each tab handler first resets all three tabs to the inactive look and hides every view.
        /// It then highlights its own tab, shows its view and reloads that view's data from the
        /// database.
        /// </summary>
        private void TabSaisieRetours_Click(object sender, MouseButtonEventArgs e) 
        { 
            ResetTabs(); 
            TabSaisieRetours.BorderThickness = new Thickness(0, 0, 0, 2); 
            TxtTabSaisieRetours.Foreground = System.Windows.Media.Brushes.White; 
            TxtTabSaisieRetours.FontWeight = FontWeights.Bold; 
            ViewSaisieRetours.Visibility = Visibility.Visible; 
            LoadSaisieRetours();
        } 

        private void TabBilanGlobal_Click(object sender, MouseButtonEventArgs e) 
        { 
            ResetTabs(); 
            TabBilanGlobal.BorderThickness = new Thickness(0, 0, 0, 2); 
            TabBilanGlobal.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4DA8DA")); 
            TxtTabBilanGlobal.Foreground = System.Windows.Media.Brushes.White; 
            TxtTabBilanGlobal.FontWeight = FontWeights.Bold; 
            ViewBilanGlobal.Visibility = Visibility.Visible; 
            LoadBilanGlobal(); 
        } 

        private void TabHistorique_Click(object sender, MouseButtonEventArgs e) 
        { 
            ResetTabs(); 
            TabHistorique.BorderThickness = new Thickness(0, 0, 0, 2); 
            TabHistorique.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFA500")); 
            TxtTabHistorique.Foreground = System.Windows.Media.Brushes.White; 
            TxtTabHistorique.FontWeight = FontWeights.Bold; 
            ViewHistorique.Visibility = Visibility.Visible; 
            LoadHistorique(); 
        } 

        /// <summary>
        /// Greys out every tab label, removes every underline and collapses every view, so the
        /// calling handler leaves exactly one view visible.
        /// </summary>
        private void ResetTabs() 
        { 
            TabSaisieRetours.BorderThickness = new Thickness(0); 
            TxtTabSaisieRetours.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA")); 
            TxtTabSaisieRetours.FontWeight = FontWeights.Normal; 

            TabBilanGlobal.BorderThickness = new Thickness(0); 
            TxtTabBilanGlobal.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA")); 
            TxtTabBilanGlobal.FontWeight = FontWeights.Normal; 

            TabHistorique.BorderThickness = new Thickness(0); 
            TxtTabHistorique.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAAAAA")); 
            TxtTabHistorique.FontWeight = FontWeights.Normal; 

            ViewSaisieRetours.Visibility = Visibility.Collapsed; 
            ViewBilanGlobal.Visibility = Visibility.Collapsed; 
            ViewHistorique.Visibility = Visibility.Collapsed; 
        } 
        #endregion 

        #region NOTIFY PROPERTY CHANGED
        public event PropertyChangedEventHandler? PropertyChanged; 
        protected void OnPropertyChanged(string prop) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop)); 
        #endregion 
    }

    // =========================================================================
    // LES MODÈLES DE DONNÉES
    // =========================================================================

    public class CasierModel 
    { 
        public int Id { get; set; } 
        public string NomCasier { get; set; } = string.Empty; 
    } 

    public class TierSimpleModel 
    { 
        public int Id { get; set; } 
        public string Nom { get; set; } = string.Empty; 
    } 

    public class HistoriqueCasierModel 
    { 
        public string DateMvt { get; set; } = string.Empty; 
        public string ClientNom { get; set; } = string.Empty; 
        public string Marque { get; set; } = string.Empty; 
        public double Quantite { get; set; } 
    } 

    public class ColonneCasier 
    { 
        public int CasierId { get; set; } 
        public string HeaderText { get; set; } = string.Empty; 
    } 

    public class CelluleSaisie : INotifyPropertyChanged 
    { 
        public int CasierId { get; set; } 
        public string NomCasier { get; set; } = string.Empty; 
        
        // Type double strict, pas de texte brut pour éviter les décalages
        public double QuantiteDue { get; set; } 
        
        /// <summary>
        /// Raw text typed by the user. It is parsed only at validation time in
        /// BtnValiderMatrice_Click.
        /// </summary>
        private string _renduTexte = ""; 
        public string RenduTexte 
        { 
            get { return _renduTexte; } 
            set 
            { 
                _renduTexte = value; 
                // The change notification keeps the bound input field and this value in sync.
                OnPropertyChanged(nameof(RenduTexte)); 
            } 
        } 
        
        /// <summary>
        /// Red when something is owed, grey otherwise. A new brush is built on each read, and
        /// changes to QuantiteDue raise no notification.
        /// </summary>
        public System.Windows.Media.SolidColorBrush DueColor => 
            QuantiteDue > 0 
                ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4C4C")) // Rouge vif
                : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#555555")); // Gris éteint

        public event PropertyChangedEventHandler? PropertyChanged; 
        protected void OnPropertyChanged(string prop) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop)); 
    } 

    /// <summary>
    /// One client row of the entry grid. TierId identifies the client when debts are updated;
    /// ClientNom is only written to history.
    /// </summary>
    public class LigneSaisie 
    { 
        public int TierId { get; set; } 
        public string ClientNom { get; set; } = string.Empty; 
        public ObservableCollection<CelluleSaisie> Cellules { get; set; } = new ObservableCollection<CelluleSaisie>(); 
    } 

    public class CelluleBilan 
    { 
        public double QuantiteDue { get; set; } 
        /// <summary>
        /// Zero shows as "0"; other values use the default double formatting of the current
        /// culture.
        /// </summary>
        public string QuantiteDueAffichage => QuantiteDue != 0 ? QuantiteDue.ToString() : "0"; 
    } 

    public class LigneBilan 
    { 
        public int TierId { get; set; } 
        public string ClientNom { get; set; } = string.Empty; 
        public ObservableCollection<CelluleBilan> Cellules { get; set; } = new ObservableCollection<CelluleBilan>(); 
    }
}
