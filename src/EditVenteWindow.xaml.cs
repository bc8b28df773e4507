/*
 * Lets the user edit the product lines of one existing sale and write the changes back to the
 * SQLite database, adjusting product stock to match. The window loads the sale's detail rows into
 * LignesProduits and the product list into ProduitsDisponibles, then keeps an on-screen total by
 * listening to each line's PropertyChanged. Removing a line sets its quantity to 0 rather than
 * dropping it, and added products get DetailId 0, so the save step can tell update, delete and
 * insert apart. Saving runs every stock, detail and sale-total write in one transaction, committed
 * only if all succeed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class EditVenteWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Path to the SQLite file; each load and the save open their own short-lived connection
        /// from it.
        /// </summary>
        private string _dbPath;
        /// <summary>
        /// Id of the sale being edited, used to read its FactureDetails rows, as FactureId for
        /// inserted lines, and in the Factures update.
        /// </summary>
        private int _venteId;

        /// <summary>
        /// Holds every line of the sale, including ones set to 0; the save loop walks this
        /// collection, not whatever list the grid currently shows.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LigneModificationVente> LignesProduits { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<ProduitSimpleModel> ProduitsDisponibles { get; set; }

        public EditVenteWindow(string dbPath, int venteId, string reference, string clientNom)
        {
            InitializeComponent();
            // Binding to itself lets bindings in the window's markup resolve against its own
            // properties.
            this.DataContext = this; 

            _dbPath = dbPath;
            _venteId = venteId;
            TxtInfosVente.Text = $"Réf : {reference}   |   Client : {clientNom}";

            LignesProduits = new System.Collections.ObjectModel.ObservableCollection<LigneModificationVente>();
            ProduitsDisponibles = new System.Collections.ObjectModel.ObservableCollection<ProduitSimpleModel>();

            // The collections exist before they become sources, and the loads fill them
            // afterwards, so the controls pick up the rows through collection change
            // notifications.
            GridEditVente.ItemsSource = LignesProduits;
            ComboProduitsAjout.ItemsSource = ProduitsDisponibles;

            LoadDetailsVente();
            LoadProduitsDisponibles();
        }

        private void LoadDetailsVente()
        {
            LignesProduits.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, ProduitId, NomProduit, PrixUnitaire, Quantite, TotalLigne FROM FactureDetails WHERE FactureId = @vId";
                    cmd.Parameters.AddWithValue("@vId", _venteId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Old and adjusted quantity both start from the stored Quantite, so an
                            // untouched line has a difference of 0 and causes no stock write on
                            // save. The adjusted value is kept as text, e.g. "2.5" or "2,5"
                            // depending on the current culture; QuantiteNumerique reads either as
                            // 2.5.
                            var ligne = new LigneModificationVente
                            {
                                DetailId = reader.GetInt32(0),
                                ProduitId = reader.GetInt32(1),
                                NomProduit = reader.GetString(2),
                                PrixUnitaire = reader.GetDouble(3),
                                QuantiteAncienne = reader.GetDouble(4),
                                QuantiteAjustee = reader.GetDouble(4).ToString()
                            };
                            // The handler is attached after the initializer has set
                            // QuantiteAjustee, so loading raises no events; the total is computed
                            // once after the loop instead.
                            ligne.PropertyChanged += Ligne_PropertyChanged;
                            LignesProduits.Add(ligne);
                        }
                    }
                }
            }
            RecalculerTotalGlobal();
        }

        private void LoadProduitsDisponibles()
        {
            ProduitsDisponibles.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Sorted by name for the add popup's combo box; Nom and Prix map to
                    // Designation and PrixVente.
                    cmd.CommandText = "SELECT Id, Nom, Prix FROM Produits ORDER BY Nom";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ProduitsDisponibles.Add(new ProduitSimpleModel
                            {
                                Id = reader.GetInt32(0),
                                Designation = reader.GetString(1),
                                PrixVente = reader.GetDouble(2)
                            });
                        }
                    }
                }
            }
        }

        private void Ligne_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The QuantiteAjustee setter raises both names, so one edit recomputes the total twice
            // with the same result.
            if (e.PropertyName == "QuantiteAjustee" || e.PropertyName == "NouveauTotalLigne")
            {
                RecalculerTotalGlobal();
            }
        }

        private void RecalculerTotalGlobal()
        {
            // Sums over all lines, including hidden ones set to 0, which add nothing. Example: 3 ×
            // 1500 and 1 × 2000 give 6500. N0 rounds to whole units using the current culture's
            // grouping.
            double totalGlobal = LignesProduits.Sum(l => l.NouveauTotalLigne);
            TxtNouveauTotalVente.Text = $"{totalGlobal:N0} FCFA";
        }

        private void BtnSupprimerLigne_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button sits in a grid row, so its DataContext is that row's line.
            var ligne = btn?.DataContext as LigneModificationVente;
            if (ligne != null)
            {
                var result = MessageBox.Show($"Voulez-vous vraiment retirer le produit '{ligne.NomProduit}' de ce ticket ?", "Confirmer la suppression", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Setting 0 rather than deleting keeps the line in LignesProduits so the save
                    // step can return its old quantity to stock and delete its FactureDetails row.
                    ligne.QuantiteAjustee = "0"; 
                    // Remove then Add moves the line to the end of the collection.
                    LignesProduits.Remove(ligne);
                    LignesProduits.Add(ligne); 
                    // The grid is rebound to a separate list of lines with a positive quantity,
                    // which hides the zeroed line; from here the grid no longer follows
                    // LignesProduits until the next rebind.
                    GridEditVente.ItemsSource = LignesProduits.Where(l => l.QuantiteNumerique > 0).ToList();
                    RecalculerTotalGlobal();
                }
            }
        }

        private void BtnAjouterProduit_Click(object sender, RoutedEventArgs e) => PopupAjoutProduit.Visibility = Visibility.Visible;
        private void BtnAnnulerAjout_Click(object sender, RoutedEventArgs e) => PopupAjoutProduit.Visibility = Visibility.Collapsed;

        private void BtnValiderAjout_Click(object sender, RoutedEventArgs e)
        {
            // With no product selected the click does nothing and the popup stays open.
            var choix = ComboProduitsAjout.SelectedItem as ProduitSimpleModel;
            if (choix != null)
            {
                double quantiteAAjouter;
                // Same parsing as QuantiteNumerique: "1.5" becomes "1,5" and reads as 1.5 under
                // fr-FR. Zero, negative or unreadable input shows a warning and leaves the popup
                // open.
                if (double.TryParse(TxtQteAjout.Text.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out quantiteAAjouter) && quantiteAAjouter > 0)
                {
                    // DetailId 0 marks a line to insert on save, and QuantiteAncienne 0 makes its
                    // whole quantity leave stock. A product already in the sale gets a second,
                    // separate line.
                    var nouvelleLigne = new LigneModificationVente
                    {
                        DetailId = 0, 
                        ProduitId = choix.Id,
                        NomProduit = choix.Designation,
                        PrixUnitaire = choix.PrixVente,
                        QuantiteAncienne = 0,
                        QuantiteAjustee = quantiteAAjouter.ToString()
                    };
                    nouvelleLigne.PropertyChanged += Ligne_PropertyChanged;
                    LignesProduits.Add(nouvelleLigne);
                    
                    GridEditVente.ItemsSource = LignesProduits.Where(l => l.QuantiteNumerique > 0).ToList();
                    RecalculerTotalGlobal();
                    PopupAjoutProduit.Visibility = Visibility.Collapsed;
                }
                else MessageBox.Show("Quantité invalide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            // Checks all lines, hidden or not; text that does not parse counts as 0 and passes.
            if (LignesProduits.Any(l => l.QuantiteNumerique < 0))
            {
                MessageBox.Show("Les quantités ne peuvent pas être négatives.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirmResult = MessageBox.Show("Confirmez-vous la modification de cette vente ? Les stocks seront automatiquement mis à jour.", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult != MessageBoxResult.Yes) return;

            // Computed before the transaction from the same lines that are written, so the sale
            // total equals the sum of the detail totals saved.
            double nouveauTotalVente = LignesProduits.Sum(l => l.NouveauTotalLigne);

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (var ligne in LignesProduits)
                        {
                            // Old minus new is added to stock: old 5, new 3 gives +2 back to
                            // stock; a new line with 4 gives −4; a removed line with old 5 gives
                            // +5.
                            double differenceQte = ligne.QuantiteAncienne - ligne.QuantiteNumerique;
                            if (differenceQte != 0)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    // Each command is enlisted in the transaction, so a failure
                                    // later in the loop also undoes stock changes already made.
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "UPDATE Produits SET Quantite = Quantite + @diff WHERE Id = @pId";
                                    cmd.Parameters.AddWithValue("@diff", differenceQte);
                                    cmd.Parameters.AddWithValue("@pId", ligne.ProduitId);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // An existing row with quantity above 0 is updated, an existing row at
                            // 0 is deleted, a new row above 0 is inserted; a new line at 0 writes
                            // nothing.
                            if (ligne.DetailId > 0 && ligne.QuantiteNumerique > 0)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "UPDATE FactureDetails SET Quantite = @qte, TotalLigne = @tot WHERE Id = @dId";
                                    cmd.Parameters.AddWithValue("@qte", ligne.QuantiteNumerique);
                                    cmd.Parameters.AddWithValue("@tot", ligne.NouveauTotalLigne);
                                    cmd.Parameters.AddWithValue("@dId", ligne.DetailId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            else if (ligne.DetailId > 0 && ligne.QuantiteNumerique == 0)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "DELETE FROM FactureDetails WHERE Id = @dId";
                                    cmd.Parameters.AddWithValue("@dId", ligne.DetailId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            else if (ligne.DetailId == 0 && ligne.QuantiteNumerique > 0)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "INSERT INTO FactureDetails (FactureId, ProduitId, NomProduit, PrixUnitaire, Quantite, TotalLigne) VALUES (@fId, @pId, @nom, @pu, @qte, @tot)";
                                    cmd.Parameters.AddWithValue("@fId", _venteId);
                                    cmd.Parameters.AddWithValue("@pId", ligne.ProduitId);
                                    cmd.Parameters.AddWithValue("@nom", ligne.NomProduit);
                                    cmd.Parameters.AddWithValue("@pu", ligne.PrixUnitaire);
                                    cmd.Parameters.AddWithValue("@qte", ligne.QuantiteNumerique);
                                    cmd.Parameters.AddWithValue("@tot", ligne.NouveauTotalLigne);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // The remainder follows the new total, less what was already paid, and
                        // never goes below 0.
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // Example: a new total of 8000 with 10000 already paid leaves
                            // ResteAPayer at 0, not −2000.
                            cmd.CommandText = "UPDATE Factures SET Total = @newTotal, ResteAPayer = MAX(0, @newTotal - MontantVerse) WHERE Id = @vId";
                            cmd.Parameters.AddWithValue("@newTotal", nouveauTotalVente);
                            cmd.Parameters.AddWithValue("@vId", _venteId);
                            cmd.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        MessageBox.Show("Vente modifiée et stocks recalculés avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The window closes only after the commit; on failure it stays open with
                        // the edits intact so the user can retry.
                        this.Close(); 
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes every stock, detail and total write made so far in this
                        // save.
                        transaction.Rollback();
                        MessageBox.Show("Erreur lors de la modification : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e) => this.Close();
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the window be moved by dragging it with the left mouse button.
            this.DragMove();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }

    /// <summary>
    /// One editable sale line: the quantity is kept as raw text from the grid, and the numeric
    /// quantity and line total are derived from it on each read.
    /// </summary>
    public class LigneModificationVente : INotifyPropertyChanged
    {
        public int DetailId { get; set; }
        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;
        public double PrixUnitaire { get; set; }
        public double QuantiteAncienne { get; set; }

        private string _quantiteAjustee = "0";
        public string QuantiteAjustee
        {
            get { return _quantiteAjustee; }
            set
            {
                // Skipping equal values avoids redundant notifications; NouveauTotalLigne is
                // raised too because it is computed from this text and has no setter of its own.
                if (_quantiteAjustee != value)
                {
                    _quantiteAjustee = value;
                    OnPropertyChanged("QuantiteAjustee");
                    OnPropertyChanged("NouveauTotalLigne");
                }
            }
        }

        public double QuantiteNumerique
        {
            get
            {
                double res;
                // The text is parsed with "." turned into ",", then read as fr-FR whatever the
                // machine's culture. Text that does not parse counts as 0, so on save it is
                // treated like a removed line.
                return double.TryParse(_quantiteAjustee.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out res) ? res : 0;
            }
        }

        /// <summary>
        /// Example: "2,5" at 1000 gives 2500; unreadable text gives 0.
        /// </summary>
        public double NouveauTotalLigne => QuantiteNumerique * PrixUnitaire;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }

    /// <summary>
    /// Product data read from Produits for the add popup, copied into a new line when one is
    /// chosen.
    /// </summary>
    public class ProduitSimpleModel
    {
        public int Id { get; set; }
        public string Designation { get; set; } = string.Empty;
        public double PrixVente { get; set; }
    }
}
