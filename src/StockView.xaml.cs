/*
 * Runs a stock reception screen over a SQLite database. It shows the product catalogue, lets the
 * user build a delivery note by clicking product cards, and on validation writes the stock
 * increases and supplier accounting in a single transaction. Each database method opens its own
 * short connection from _dbPath, and the constructor creates the tables before anything is read
 * from them. The three observable collections are bound to controls once and are then cleared and
 * refilled in place. Adding or editing a product goes through a modal window, after which the
 * catalogue is reloaded from the database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class StockView : UserControl
    {
        /// <summary>
        /// Path of the SQLite file; every database method builds its own "Data Source=" connection
        /// string from it, so no connection stays open between calls.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// Products shown as cards; LoadCatalogue refills this same instance, so the binding set in
        /// the constructor keeps working without being reassigned.
        /// </summary>
        public ObservableCollection<ProduitAchatModel> Catalogue { get; set; }
        /// <summary>
        /// Lines of the delivery note being built; ProductCard_Click adds to it,
        /// BtnRemoveItem_Click and BtnClear_Click remove from it, and BtnValiderStocker_Click reads
        /// it to write stock and finance rows.
        /// </summary>
        public ObservableCollection<LigneAchat> BonDeReceptionList { get; set; }
        public ObservableCollection<TierModel> FournisseursList { get; set; }

        /// <summary>
        /// Order matters: the collections must exist before they are assigned as ItemsSource, and
        /// InitializeDatabase must run before the two loads, because those loads query Tiers and
        /// Produits.
        /// </summary>
        public StockView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            
            Catalogue = new ObservableCollection<ProduitAchatModel>();
            BonDeReceptionList = new ObservableCollection<LigneAchat>();
            FournisseursList = new ObservableCollection<TierModel>();
            
            ItemsCatalogue.ItemsSource = Catalogue;
            GridReception.ItemsSource = BonDeReceptionList;
            CmbFournisseurs.ItemsSource = FournisseursList;

            InitializeDatabase();
            LoadFournisseurs();
            LoadCatalogue();
        }

        private void InitializeDatabase()
        {
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // Creates every table this view touches when it is missing, plus tables for
                // crates, supplier finance and cash movements. CREATE TABLE IF NOT EXISTS leaves
                // existing tables and their data unchanged.
                cmd.CommandText = @"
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
                            PrixAchat REAL,
                            Prix REAL,
                            Quantite REAL,
                            TypeEmballage TEXT,
                            ImagePath TEXT
                        );
                        CREATE TABLE IF NOT EXISTS Casiers (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Marque TEXT NOT NULL,
                            Quantite REAL DEFAULT 0
                        );
                        CREATE TABLE IF NOT EXISTS FournisseurFinances (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DateLivraison TEXT,
                            FournisseurNom TEXT,
                            MontantTotal REAL DEFAULT 0,
                            TotalVerse REAL DEFAULT 0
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
                        CREATE TABLE IF NOT EXISTS MouvementsCaisse (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DateMouvement TEXT,
                            TypeMouvement TEXT,
                            Motif TEXT,
                            Montant REAL,
                            ModePaiement TEXT
                        );
                    ";
                cmd.ExecuteNonQuery();
                
                // These three lines only matter for a Produits table created earlier without these
                // columns. When a column already exists the ALTER fails and the empty catch
                // discards the error, so the block can run on every start.
                try { cmd.CommandText = "ALTER TABLE Produits ADD COLUMN TypeEmballage TEXT DEFAULT '';"; cmd.ExecuteNonQuery(); } catch {}
                try { cmd.CommandText = "ALTER TABLE Produits ADD COLUMN PrixAchat REAL DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch {}
                try { cmd.CommandText = "ALTER TABLE Produits ADD COLUMN ImagePath TEXT DEFAULT '';"; cmd.ExecuteNonQuery(); } catch {}
            }
        }

        /// <summary>
        /// Fills the supplier combo with Tiers rows whose TypeTier is exactly 'Fournisseur', sorted
        /// by name; a NULL name becomes "" so the combo never shows a null item.
        /// </summary>
        private void LoadFournisseurs()
        {
            // Clearing first means a repeated call replaces the list instead of appending
            // duplicates.
            FournisseursList.Clear();
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Nom FROM Tiers WHERE TypeTier = 'Fournisseur' ORDER BY Nom";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    FournisseursList.Add(new TierModel { Id = reader.GetInt32(0), Nom = reader.IsDBNull(1) ? "" : reader.GetString(1) });
                }
            }
        }

        /// <summary>
        /// Reloads all products, sorted by name, into Catalogue. NULL columns map to 0 or "", so a
        /// partially filled row still shows as a card.
        /// </summary>
        private void LoadCatalogue()
        {
            Catalogue.Clear();
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Nom, PrixAchat, Quantite, TypeEmballage, ImagePath FROM Produits ORDER BY Nom";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Quantite from the table becomes QuantiteStock on the card model; Prix (the
                    // selling price) is not read here because the reception screen works with
                    // purchase prices.
                    Catalogue.Add(new ProduitAchatModel
                    {
                        Id = reader.GetInt32(0),
                        Nom = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        PrixAchat = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                        QuantiteStock = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                        TypeEmballage = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        ImagePath = reader.IsDBNull(5) ? "" : reader.GetString(5)
                    });
                }
            }
        }

        /// <summary>
        /// Filters the cards by a case-insensitive substring match on Nom; for example, "coca"
        /// matches "Coca-Cola 33cl".
        /// </summary>
        private void TxtSearchStock_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while InitializeComponent is still loading the XAML, before the
            // control fields or Catalogue have been assigned.
            if (ItemsCatalogue == null || Catalogue == null) return;
            string search = TxtSearchStock.Text.ToLower().Trim();
            // An empty or all-space search rebinds the full Catalogue so the cards follow later
            // reloads again.
            if (string.IsNullOrEmpty(search))
            {
                ItemsCatalogue.ItemsSource = Catalogue;
                return;
            }
            
            // The filter produces a separate list bound in place of Catalogue, so the
            // ObservableCollection itself is never modified by searching.
            var filtered = Catalogue.Where(p => p.Nom.ToLower().Contains(search)).ToList();
            ItemsCatalogue.ItemsSource = filtered;
        }

        private void BtnAddProduct_Click(object sender, RoutedEventArgs e)
        {
            // Passes null instead of a product. ShowDialog blocks until the window closes, so the
            // reload that follows sees whatever the window saved.
            new EditProductWindow(_dbPath, null).ShowDialog();
            LoadCatalogue();
        }

        private void BtnEditProduct_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProduitAchatModel item)
            {
                // When no row matches the Id, this blank ProduitModel with default values is what
                // gets passed to the edit window.
                ProduitModel? produitToEdit = new ProduitModel();
                using var conn = new SqliteConnection($"Data Source={_dbPath}");
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // QuantiteEmballage and StockAlerte are not created by InitializeDatabase but by
                    // DepotManager.CreateDatabase; an older database lacking them makes this throw.
                    cmd.CommandText = "SELECT Id, Nom, PrixAchat, Prix, Quantite, TypeEmballage, QuantiteEmballage, ImagePath, StockAlerte FROM Produits WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", item.Id);
                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        produitToEdit.Id = reader.GetInt32(0);
                        produitToEdit.Nom = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        produitToEdit.PrixAchat = reader.IsDBNull(2) ? 0 : reader.GetDouble(2);
                        produitToEdit.Prix = reader.IsDBNull(3) ? 0 : reader.GetDouble(3);
                        produitToEdit.Quantite = reader.IsDBNull(4) ? 0 : reader.GetDouble(4);
                        produitToEdit.TypeEmballage = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        // Each of these three reads has its own catch, so a failure on one column
                        // leaves only that field at its default while the others still load.
                        try { produitToEdit.QuantiteEmballage = reader.IsDBNull(6) ? 0 : reader.GetInt32(6); } catch { }
                        try { produitToEdit.ImagePath = reader.IsDBNull(7) ? "" : reader.GetString(7); } catch { }
                        try { produitToEdit.StockAlerte = reader.IsDBNull(8) ? 0 : reader.GetInt32(8); } catch { }
                    }
                }
                // The card model lacks Prix and the other columns, so the edit window receives the
                // full row read above rather than the card item.
                new EditProductWindow(_dbPath, produitToEdit).ShowDialog();
                LoadCatalogue();
            }
        }

        private void BtnDeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ProduitAchatModel item)
            {
                // Nothing is deleted unless the user answers Yes; the product name is shown in the
                // prompt so the right row is confirmed.
                var res = MessageBox.Show($"Voulez-vous vraiment supprimer définitivement le produit '{item.Nom}' ?", "Suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Yes)
                {
                    using var conn = new SqliteConnection($"Data Source={_dbPath}");
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Produits WHERE Id = @id";
                        cmd.Parameters.AddWithValue("@id", item.Id);
                        cmd.ExecuteNonQuery();
                    }
                    LoadCatalogue();
                }
            }
        }

        // Clic sur la carte de produit pour l'ajouter au bon de réception (BL)
        private void ProductCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is ProduitAchatModel produit)
            {
                // Clicking a product that is already on the note adds no second line; the existing
                // line and its quantity are left as they are, and only the total is recomputed.
                var existing = BonDeReceptionList.FirstOrDefault(p => p.ProduitId == produit.Id);
                if (existing == null)
                {
                    // The unit price starts from the product's purchase price, and the quantity
                    // text starts empty so the user must type it before validation will pass.
                    var lig = new LigneAchat
                    {
                        ProduitId = produit.Id,
                        Nom = produit.Nom,
                        PrixUnitaire = produit.PrixAchat,
                        TypeEmballage = produit.TypeEmballage,
                        QuantiteTexte = ""
                    };
                    // Keeps the footer total current: whenever the line raises PropertyChanged for
                    // TotalLigne, for example after a quantity edit, the sum is recomputed.
                    lig.PropertyChanged += (s, ev) => { if (ev.PropertyName == "TotalLigne") UpdateTotal(); };
                    BonDeReceptionList.Add(lig);
                }
                UpdateTotal();
            }
        }

        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is LigneAchat item)
            {
                BonDeReceptionList.Remove(item);
                UpdateTotal();
            }
        }

        /// <summary>
        /// Sums TotalLigne over all lines; an empty note gives 0. The N0 format rounds to whole
        /// units with the current culture's group separator, so 12500.6 shows as "12 501 FCFA" or
        /// "12,501 FCFA" depending on the culture.
        /// </summary>
        private void UpdateTotal()
        {
            double total = BonDeReceptionList.Sum(item => item.TotalLigne);
            TxtTotalAchat.Text = $"{total:N0} FCFA";
        }

        /// <summary>
        /// Resets the note and every payment control to the state they have before a first entry;
        /// it does not use sender or e, which lets the validation path call it with nulls.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            BonDeReceptionList.Clear();
            UpdateTotal();
            CmbFournisseurs.SelectedIndex = -1;
            CmbPaiement.SelectedIndex = -1;
            ChkCreditFournisseur.IsChecked = false;
            // "0" parses back to a paid amount of 0 at the next validation.
            TxtMontantPaye.Text = "0";
        }

        /// <summary>
        /// Checks run in a fixed order before anything is written: an empty note returns silently,
        /// then supplier, payment mode and line quantities are checked, and then the user confirms.
        /// After that, every write shares one transaction.
        /// </summary>
        private void BtnValiderStocker_Click(object sender, RoutedEventArgs e)
        {
            if (BonDeReceptionList.Count == 0) return;

            if (CmbFournisseurs.SelectedItem == null)
            {
                MessageBox.Show("Veuillez sélectionner un Fournisseur.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CmbPaiement.SelectedIndex == -1) 
            {
                MessageBox.Show("Veuillez sélectionner un moyen de paiement (Espèces, etc.) avant de valider la réception.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The displayed text of the payment combo is kept because it is compared later to the
            // exact label "Espèces (Caisse)".
            string modePaiement = CmbPaiement.Text;
            var fournisseur = (TierModel)CmbFournisseurs.SelectedItem;
            bool isCredit = ChkCreditFournisseur.IsChecked == true;
            double totalAchat = BonDeReceptionList.Sum(item => item.TotalLigne);
            double montantPaye = 0;
            // Dots become commas and the text is then parsed with fr-FR rules, so both "250.5" and
            // "250,5" give 250.5. Text that cannot be parsed leaves montantPaye at 0 instead of
            // stopping validation.
            double.TryParse(TxtMontantPaye.Text.Replace(".", ",").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out montantPaye);

            // A single line with a quantity of zero or less blocks the whole receipt, before any
            // database write.
            bool invalidQty = BonDeReceptionList.Any(p => p.Quantite <= 0);
            if (invalidQty)
            {
                MessageBox.Show("Veuillez saisir une quantité valide (ex: 1,5 ou 2) pour tous les produits du bon de réception.", "Quantité manquante", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show($"Valider la réception et mettre à jour les stocks pour {totalAchat:N0} FCFA ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (confirm != MessageBoxResult.Yes) return;

            // Payment and cash entries store date and time, while DateLivraison below stores only
            // "dd/MM/yyyy".
            string currentTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            // Stock, finance, payment, cash and crate writes commit together or not at all.
            using (var transaction = conn.BeginTransaction())
            {
                try
                {
                    foreach (var ligne in BonDeReceptionList)
                    {
                        using var cmdP = conn.CreateCommand();
                        // Microsoft.Data.Sqlite requires a command to be enlisted in the
                        // connection's active transaction; leaving Transaction unset makes
                        // execution throw.
                        cmdP.Transaction = transaction;
                        // Adds the received quantity to the existing stock. A product Id that no
                        // longer exists updates no rows and raises no error.
                        cmdP.CommandText = "UPDATE Produits SET Quantite = Quantite + @qte WHERE Id = @id";
                        cmdP.Parameters.AddWithValue("@qte", ligne.Quantite);
                        cmdP.Parameters.AddWithValue("@id", ligne.ProduitId);
                        cmdP.ExecuteNonQuery();
                    }

                    // A finance record is written unless the total is 0 and the purchase is not on
                    // credit. For example, a paid 15 000 FCFA delivery still gets a record with
                    // TotalVerse equal to the amount paid.
                    if (isCredit || totalAchat > 0)
                    {
                        long financeId = 0;
                        using (var cmdFin = conn.CreateCommand())
                        {
                            cmdFin.Transaction = transaction;
                            cmdFin.CommandText = "INSERT INTO FournisseurFinances (DateLivraison, FournisseurNom, MontantTotal, TotalVerse) VALUES (@date, @nom, @total, @verse); SELECT last_insert_rowid();";
                            cmdFin.Parameters.AddWithValue("@date", DateTime.Now.ToString("dd/MM/yyyy"));
                            cmdFin.Parameters.AddWithValue("@nom", fournisseur.Nom);
                            cmdFin.Parameters.AddWithValue("@total", totalAchat);
                            cmdFin.Parameters.AddWithValue("@verse", montantPaye);
                            // The second statement returns the new row's Id; SQLite integers come
                            // back as Int64, which is why the result is cast to long and then used
                            // as the FinanceId of the detail and payment rows.
                            financeId = (long)cmdFin.ExecuteScalar()!;
                        }

                        // One detail row per note line, copying the name, price, quantity and line
                        // total so the record keeps the values used at validation time.
                        foreach (var ligne in BonDeReceptionList)
                        {
                            using var cmdD = conn.CreateCommand();
                            cmdD.Transaction = transaction;
                            cmdD.CommandText = "INSERT INTO FournisseurFinanceDetails (FinanceId, NomProduit, PrixUnitaire, Quantite, TotalLigne) VALUES (@fId, @nomProd, @prix, @qte, @total)";
                            cmdD.Parameters.AddWithValue("@fId", financeId);
                            cmdD.Parameters.AddWithValue("@nomProd", ligne.Nom);
                            cmdD.Parameters.AddWithValue("@prix", ligne.PrixUnitaire);
                            cmdD.Parameters.AddWithValue("@qte", ligne.Quantite);
                            cmdD.Parameters.AddWithValue("@total", ligne.TotalLigne);
                            cmdD.ExecuteNonQuery();
                        }

                        // Only a positive paid amount creates a payment row, labelled as a deposit
                        // on delivery and linked to the same finance record.
                        if (montantPaye > 0)
                        {
                            using var cmdV = conn.CreateCommand();
                            cmdV.Transaction = transaction;
                            cmdV.CommandText = "INSERT INTO FournisseurVersements (FinanceId, DateVersement, Montant, Recepteur) VALUES (@fId, @date, @montant, 'Acompte à la livraison')";
                            cmdV.Parameters.AddWithValue("@fId", financeId);
                            cmdV.Parameters.AddWithValue("@date", currentTime);
                            cmdV.Parameters.AddWithValue("@montant", montantPaye);
                            cmdV.ExecuteNonQuery();

                            // A cash-register exit is recorded only when the payment combo text is
                            // exactly this label; any other mode records the payment without
                            // touching MouvementsCaisse.
                            if (modePaiement == "Espèces (Caisse)")
                            {
                                using var cmdCaisse = conn.CreateCommand();
                                cmdCaisse.Transaction = transaction;
                                cmdCaisse.CommandText = "INSERT INTO MouvementsCaisse (DateMouvement, TypeMouvement, Motif, Montant, ModePaiement) VALUES (@date, 'Sortie', 'Paiement Fournisseur (Achat Stock)', @montant, @mode)";
                                cmdCaisse.Parameters.AddWithValue("@date", currentTime);
                                cmdCaisse.Parameters.AddWithValue("@montant", montantPaye);
                                cmdCaisse.Parameters.AddWithValue("@mode", modePaiement);
                                cmdCaisse.ExecuteNonQuery();
                            }
                        }
                    }

                    // On credit purchases, crate counts are tracked per packaging type, both owed
                    // to the supplier (FournisseurCasiers) and held in stock (Casiers).
                    if (isCredit)
                    {
                        // Lines with an empty packaging type or "-" carry no crate and are
                        // skipped. Lines sharing a type are merged, so "Casier 24" at 3 and at 2
                        // gives one group with a total of 5.
                        var grouped = BonDeReceptionList
                            .Where(p => !string.IsNullOrEmpty(p.TypeEmballage) && p.TypeEmballage != "-")
                            .GroupBy(p => p.TypeEmballage)
                            .ToList();

                        foreach (var group in grouped)
                        {
                            string typeCasier = group.Key;
                            double qteTotalCasiers = group.Sum(item => item.Quantite);

                            // Stays 0 when no row exists for this supplier name and crate type,
                            // which selects the INSERT branch below.
                            long existId = 0;
                            using (var cmdCheckFC = conn.CreateCommand())
                            {
                                cmdCheckFC.Transaction = transaction;
                                cmdCheckFC.CommandText = "SELECT Id FROM FournisseurCasiers WHERE FournisseurNom = @nom AND TypeCasier = @type";
                                cmdCheckFC.Parameters.AddWithValue("@nom", fournisseur.Nom);
                                cmdCheckFC.Parameters.AddWithValue("@type", typeCasier);
                                var resFC = cmdCheckFC.ExecuteScalar();
                                if (resFC != null) existId = Convert.ToInt64(resFC);
                            }

                            using (var cmdFC = conn.CreateCommand())
                            {
                                cmdFC.Transaction = transaction;
                                // Works as an upsert on the pair (supplier name, crate type): an
                                // existing row has its received count increased, otherwise a new
                                // row starts with that count and 0 returned.
                                if (existId > 0)
                                {
                                    cmdFC.CommandText = "UPDATE FournisseurCasiers SET CasiersRecus = CasiersRecus + @qte WHERE Id = @id";
                                    cmdFC.Parameters.AddWithValue("@id", existId);
                                }
                                else
                                {
                                    cmdFC.CommandText = "INSERT INTO FournisseurCasiers (FournisseurNom, TypeCasier, CasiersRecus, CasiersRendus) VALUES (@nom, @type, @qte, 0)";
                                    cmdFC.Parameters.AddWithValue("@nom", fournisseur.Nom);
                                    cmdFC.Parameters.AddWithValue("@type", typeCasier);
                                }
                                // Added after the branch because both command texts use @qte.
                                cmdFC.Parameters.AddWithValue("@qte", qteTotalCasiers);
                                cmdFC.ExecuteNonQuery();
                            }

                            using (var cmdStockCas = conn.CreateCommand())
                            {
                                cmdStockCas.Transaction = transaction;
                                cmdStockCas.CommandText = "UPDATE Casiers SET Quantite = Quantite + @qte WHERE Marque = @marque";
                                cmdStockCas.Parameters.AddWithValue("@qte", qteTotalCasiers);
                                cmdStockCas.Parameters.AddWithValue("@marque", typeCasier);
                                // When no Casiers row has this Marque, the UPDATE affects 0 rows
                                // and a new row is inserted with the received quantity as its
                                // starting stock.
                                if (cmdStockCas.ExecuteNonQuery() == 0)
                                {
                                    using var cmdInsCas = conn.CreateCommand();
                                    cmdInsCas.Transaction = transaction;
                                    cmdInsCas.CommandText = "INSERT INTO Casiers (Marque, Quantite) VALUES (@marque, @qte)";
                                    cmdInsCas.Parameters.AddWithValue("@marque", typeCasier);
                                    cmdInsCas.Parameters.AddWithValue("@qte", qteTotalCasiers);
                                    cmdInsCas.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    // Commit happens only after every write succeeds. Clearing the form and
                    // reloading afterwards means the cards show the new stock figures and the note
                    // is empty for the next delivery.
                    transaction.Commit();
                    MessageBox.Show("Réception enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    BtnClear_Click(null!, null!);
                    LoadCatalogue();
                }
                catch (Exception ex)
                {
                    // Any exception undoes every write made in this validation; the note and form
                    // keep their values, so the user can correct the input and validate again.
                    transaction.Rollback();
                    MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
