/*
 * Runs a point-of-sale screen over a SQLite file. The constructor makes sure the invoice tables
 * exist, fills the client, pousseur and product lists from the database and binds them to the
 * controls. Clicking product cards builds the cart, and each cart change recomputes the total and
 * refreshes the paid-amount box through the payment-mode handler. Checkout checks the three
 * selections, then writes the invoice, its lines, the stock decrements and any crate debts in one
 * transaction, and clears the form and reloads the catalogue only after commit. Each database
 * method opens its own short-lived connection from the stored path, so no connection is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class PosView : UserControl
    {
        /// <summary>
        /// Path of the SQLite file. Every method builds a new connection string from it, so it must
        /// be set before any load call; the constructor sets it right after InitializeComponent.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// These four collections are bound once as ItemsSource in the constructor. The loaders
        /// clear and refill them in place instead of replacing them, so those bindings stay valid.
        /// </summary>
        public ObservableCollection<ProduitModel> Catalogue { get; set; }
        public ObservableCollection<CartItem> Panier { get; set; }
        public ObservableCollection<TierModel> ClientsList { get; set; }
        public ObservableCollection<TierModel> PousseursList { get; set; }

        public PosView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            Catalogue = new ObservableCollection<ProduitModel>();
            Panier = new ObservableCollection<CartItem>();
            ClientsList = new ObservableCollection<TierModel>();
            PousseursList = new ObservableCollection<TierModel>();

            ItemsCatalogue.ItemsSource = Catalogue;
            GridPanier.ItemsSource = Panier;
            CmbClients.ItemsSource = ClientsList;
            CmbPousseurs.ItemsSource = PousseursList;

            // The schema step runs first so the Factures columns exist before any sale can be
            // written. The loaders then refill the collections already bound above.
            InitializeDatabase();
            LoadClients();
            LoadPousseurs();
            LoadCatalogue();
            // Starting with no payment mode forces the cashier to choose one, because BtnPay_Click
            // stops while SelectedItem is null.
            CmbPaiement.SelectedIndex = -1; // Control requis !
        }

        /// <summary>
        /// Creates the two invoice tables when they are absent, then adds later Factures columns
        /// one at a time, so it can run on every start against old or new files.
        /// </summary>
        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Factures (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Reference TEXT,
                            DateFacture TEXT,
                            ClientId INTEGER,
                            ClientNom TEXT,
                            Total REAL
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
                    ";
            cmd.ExecuteNonQuery();

            // SQLite rejects ADD COLUMN when the column already exists. Each ALTER therefore has
            // its own empty catch, which makes repeat starts do nothing and keeps one existing
            // column from stopping the next ALTER.
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN PousseurId INTEGER;"; cmd.ExecuteNonQuery(); } catch { }
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN PousseurNom TEXT;"; cmd.ExecuteNonQuery(); } catch { }

            // SQLite gives the DEFAULT to rows already in the table when the column is added, so
            // invoices written before this column read back as cash with 0 paid and 0 remaining.
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN ModePaiement TEXT DEFAULT 'Espèces (Caisse)';"; cmd.ExecuteNonQuery(); } catch { }
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN MontantVerse REAL DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN ResteAPayer REAL DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }

            // Nouvelles colonnes pour la clôture forcée
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN IsCloture INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN ClotureId INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
            try { cmd.CommandText = "ALTER TABLE Factures ADD COLUMN EstValide INTEGER DEFAULT 0;"; cmd.ExecuteNonQuery(); } catch { }
        }

        /// <summary>
        /// Rebuilds the client list with an entry of Id 0 for walk-in sales first, followed by
        /// every Tiers row typed Client. BtnPay_Click tests Id 0 to skip crate debts, so a Tiers
        /// row with Id 0 would be handled the same way.
        /// </summary>
        private void LoadClients()
        {
            ClientsList.Clear();
            ClientsList.Add(new TierModel { Id = 0, Nom = "Client au comptoir (Passage)" });
            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT Id, Nom FROM Tiers WHERE TypeTier = 'Client'";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ClientsList.Add(new TierModel
                    {
                        Id = reader.GetInt32(0),
                        Nom = reader.IsDBNull(1) ? "" : reader.GetString(1)
                    });
                }
            }
            // Clearing the selection after the refill means that a reload also drops any earlier
            // choice, and checkout will ask for a new pick.
            CmbClients.SelectedIndex = -1; // Bloque l'affichage par défaut
        }

        /// <summary>
        /// Same pattern as LoadClients, with an Id 0 "Aucun pousseur" entry first. Checkout has no
        /// special branch for that entry, so it is stored as PousseurId 0 with its name.
        /// </summary>
        private void LoadPousseurs()
        {
            PousseursList.Clear();
            PousseursList.Add(new TierModel { Id = 0, Nom = "Aucun pousseur" });
            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT Id, Nom FROM Tiers WHERE TypeTier = 'Pousseur'";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    PousseursList.Add(new TierModel
                    {
                        Id = reader.GetInt32(0),
                        Nom = reader.IsDBNull(1) ? "" : reader.GetString(1)
                    });
                }
            }
            CmbPousseurs.SelectedIndex = -1; // Bloque l'affichage par défaut
        }

        /// <summary>
        /// Lists only products with stock above zero, so a product sold out by a sale drops off the
        /// cards when the catalogue reloads after commit. The Quantite read here is the ceiling
        /// that ProductCard_Click compares cart quantities against.
        /// </summary>
        private void LoadCatalogue()
        {
            Catalogue.Clear();
            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT Id, Nom, Prix, Quantite, ImagePath, TypeEmballage FROM Produits WHERE Quantite > 0";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Catalogue.Add(new ProduitModel
                    {
                        Id = reader.GetInt32(0),
                        Nom = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Prix = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                        Quantite = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                        ImagePath = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        TypeEmballage = reader.IsDBNull(5) ? "" : reader.GetString(5)
                    });
                }
            }
        }

        // --- LOGIQUE DE FILTRAGE FONCTIONNELLE (Recherche en temps réel) ---
        private void TxtSearchPos_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ItemsCatalogue == null || Catalogue == null) return;

            // Lowercasing and trimming the input makes the match case-insensitive and ignores
            // stray spaces.
            string search = TxtSearchPos.Text.ToLower().Trim();

            // Si la recherche est vide, on recharge le catalogue complet
            if (string.IsNullOrEmpty(search) || search == "rechercher un produit à vendre...")
            {
                ItemsCatalogue.ItemsSource = Catalogue;
                return;
            }

            // Filtrage intelligent dans la collection en mémoire (Catalogue)
            var filtered = Catalogue.Where(p => p.Nom.ToLower().Contains(search)).ToList();
            ItemsCatalogue.ItemsSource = filtered;
        }

        /// <summary>
        /// Each card's DataContext is its ProduitModel. A product already in the cart gains one
        /// unit only while its cart quantity is below the stock read at load time; with stock 3,
        /// the fourth click shows the warning instead. A new product enters at quantity 1 and
        /// copies its price and packaging type from the card.
        /// </summary>
        private void ProductCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is ProduitModel produit)
            {
                var existingItem = Panier.FirstOrDefault(p => p.ProduitId == produit.Id);
                if (existingItem != null)
                {
                    if (existingItem.Quantite < produit.Quantite)
                    {
                        existingItem.Quantite++;
                    }
                    else
                    {
                        MessageBox.Show("Stock insuffisant pour cet article.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    Panier.Add(new CartItem
                    {
                        ProduitId = produit.Id,
                        Nom = produit.Nom,
                        PrixUnitaire = produit.Prix,
                        Quantite = 1,
                        TypeEmballage = produit.TypeEmballage
                    });
                }
                // Runs after both branches, including the warning branch where nothing changed, so
                // the total and paid amount always match the cart.
                UpdateTotal();
            }
        }

        /// <summary>
        /// Quantity edits in the cart grid feed into the total and the paid-amount box through
        /// UpdateTotal.
        /// </summary>
        private void TxtQuantitePanier_TextChanged(object sender, TextChangedEventArgs e) => UpdateTotal();

        private void TxtAcompte_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Mécanisme vidé pour ignorer le superimposement automatique des chiffres
        }

        /// <summary>
        /// Each remove button's DataContext is its CartItem, so that exact line is taken out of the
        /// bound cart before the total is refreshed.
        /// </summary>
        private void BtnRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is CartItem item)
            {
                Panier.Remove(item);
                UpdateTotal();
            }
        }

        /// <summary>
        /// Sums TotalLigne over the cart and shows it with N0 formatting, which means no decimals
        /// and the current culture's group separators. The payment handler is then called directly
        /// so the paid-amount box follows the new total. It never reads its arguments, so passing
        /// nulls is fine.
        /// </summary>
        private void UpdateTotal()
        {
            double total = Panier.Sum(item => item.TotalLigne);
            TxtTotal.Text = $"{total:N0} FCFA";

            CmbPaiement_SelectionChanged(null, null);
        }

        /// <summary>
        /// Derives the read-only paid amount from the mode. Cash shows the full total, while
        /// deferred payment or no selection shows 0. BtnPay_Click works the amounts out again from
        /// the mode and never reads this box.
        /// </summary>
        private void CmbPaiement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while the XAML is still loading, before these named controls
            // are assigned.
            if (CmbPaiement == null || TxtAcompte == null) return;
            double total = Panier.Sum(item => item.TotalLigne);

            if (CmbPaiement.SelectedItem is ComboBoxItem item)
            {
                // The item text must equal these literals exactly, and BtnPay_Click compares
                // against the same strings. Any other mode leaves the box as it was.
                string mode = item.Content.ToString();
                if (mode == "Espèces (Caisse)")
                {
                    TxtAcompte.Text = total.ToString();
                    TxtAcompte.IsReadOnly = true;
                }
                else if (mode == "Reporter Paiement")
                {
                    TxtAcompte.Text = "0";
                    TxtAcompte.IsReadOnly = true;
                }
            }
            else
            {
                TxtAcompte.Text = "0";
                TxtAcompte.IsReadOnly = true;
            }
        }

        /// <summary>
        /// Empties the cart first, so the UpdateTotal call sees a total of 0. It then resets all
        /// three selections, so the next sale must pick them again.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            Panier.Clear();
            UpdateTotal();
            CmbClients.SelectedIndex = -1;
            CmbPousseurs.SelectedIndex = -1;
            CmbPaiement.SelectedIndex = -1;
            TxtAcompte.Text = "0";
        }

        /// <summary>
        /// Records the current cart as one invoice. It reads the three selections, maps the payment
        /// mode to stored amounts, asks for confirmation, then writes everything in one
        /// transaction.
        /// </summary>
        private void BtnPay_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart does nothing, with no message.
            if (Panier.Count == 0) return;

            // Verification de la selection manuelle des champs
            if (CmbClients.SelectedItem == null)
            {
                MessageBox.Show("Veuillez sélectionner un Client.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CmbPousseurs.SelectedItem == null)
            {
                MessageBox.Show("Veuillez sélectionner un Pousseur.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (CmbPaiement.SelectedItem == null)
            {
                MessageBox.Show("Veuillez obligatoirement choisir un mode de règlement (Espèces Caisse ou Reporter Paiement).", "Choix requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The combo boxes are bound to TierModel lists, so these casts hold once the null
            // checks above have passed.
            var selectedClient = (TierModel)CmbClients.SelectedItem;
            string clientNomFinal = selectedClient.Nom;
            int clientIdFinal = selectedClient.Id;

            var selectedPousseur = (TierModel)CmbPousseurs.SelectedItem;
            string pousseurNomFinal = selectedPousseur.Nom;
            int pousseurIdFinal = selectedPousseur.Id;

            string paiementSelectionne = (CmbPaiement.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "";
            double totalVente = Panier.Sum(item => item.TotalLigne);

            string modePaiementFinal = "";
            double montantVerseFinal = 0;
            double resteAPayerFinal = 0;
            int estValideFinal = 0;

            // Cash stores the full total as paid, 0 remaining and valid 1. Deferred payment stores
            // the mode "Crédit (Non Payé)", which differs from the combo text, with 0 paid and the
            // whole total remaining. For a 10000 total on deferred payment, that gives paid 0,
            // remaining 10000 and valid 0.
            if (paiementSelectionne == "Espèces (Caisse)")
            {
                modePaiementFinal = "Espèces (Caisse)";
                montantVerseFinal = totalVente;
                resteAPayerFinal = 0;
                estValideFinal = 1; // Espèces = Validé de suite hors clôture
            }
            else if (paiementSelectionne == "Reporter Paiement")
            {
                modePaiementFinal = "Crédit (Non Payé)";
                montantVerseFinal = 0;
                resteAPayerFinal = totalVente;
                estValideFinal = 0; // Crédit = en attente
            }

            // The sale is written only when the cashier answers Yes. Any other answer leaves the
            // cart and selections untouched.
            var confirm = MessageBox.Show($"Valider l'encaissement de {totalVente:N0} FCFA pour {clientNomFinal} ?", "Encaissement", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // The reference is built from local time down to the second, and the date is stored as
            // dd/MM/yyyy HH:mm text rather than in a sortable format.
            string refFacture = "FAC-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            string dateString = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

            using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
            {
                connection.Open();
                // Every command below sets its Transaction to this one. Microsoft.Data.Sqlite
                // refuses to run a command on a connection with a pending transaction unless that
                // transaction is set on it.
                using var transaction = connection.BeginTransaction();

                try
                {
                    long factureId;
                    using (var cmdFacture = connection.CreateCommand())
                    {
                        cmdFacture.Transaction = transaction;
                        cmdFacture.CommandText = @"INSERT INTO Factures (Reference, DateFacture, ClientId, ClientNom, PousseurId, PousseurNom, Total, ModePaiement, MontantVerse, ResteAPayer, EstValide) VALUES (@ref, @date, @clientId, @clientNom, @pousseurId, @pousseurNom, @total, @mode, @verse, @reste, @valide); SELECT last_insert_rowid();";
                        cmdFacture.Parameters.AddWithValue("@ref", refFacture);
                        cmdFacture.Parameters.AddWithValue("@date", dateString);
                        cmdFacture.Parameters.AddWithValue("@clientId", clientIdFinal);
                        cmdFacture.Parameters.AddWithValue("@clientNom", clientNomFinal);
                        cmdFacture.Parameters.AddWithValue("@pousseurId", pousseurIdFinal);
                        cmdFacture.Parameters.AddWithValue("@pousseurNom", pousseurNomFinal);
                        cmdFacture.Parameters.AddWithValue("@total", totalVente);
                        cmdFacture.Parameters.AddWithValue("@mode", modePaiementFinal);
                        cmdFacture.Parameters.AddWithValue("@verse", montantVerseFinal);
                        cmdFacture.Parameters.AddWithValue("@reste", resteAPayerFinal);
                        cmdFacture.Parameters.AddWithValue("@valide", estValideFinal);
                        // The appended SELECT returns the new invoice's rowid as a 64-bit integer,
                        // which links each detail row below.
                        factureId = (long)cmdFacture.ExecuteScalar();
                    }

                    // For each cart line, this writes a detail row and subtracts the cart quantity
                    // from the product's stock, all in the same transaction.
                    foreach (var item in Panier)
                    {
                        using var cmdDetail = connection.CreateCommand();
                        cmdDetail.Transaction = transaction;
                        cmdDetail.CommandText = "INSERT INTO FactureDetails (FactureId, ProduitId, NomProduit, PrixUnitaire, Quantite, TotalLigne) VALUES (@factId, @prodId, @nom, @prix, @qte, @totalLigne)";
                        cmdDetail.Parameters.AddWithValue("@factId", factureId);
                        cmdDetail.Parameters.AddWithValue("@prodId", item.ProduitId);
                        cmdDetail.Parameters.AddWithValue("@nom", item.Nom);
                        cmdDetail.Parameters.AddWithValue("@prix", item.PrixUnitaire);
                        cmdDetail.Parameters.AddWithValue("@qte", item.Quantite);
                        cmdDetail.Parameters.AddWithValue("@totalLigne", item.TotalLigne);
                        cmdDetail.ExecuteNonQuery();

                        using var cmdUpdate = connection.CreateCommand();
                        cmdUpdate.Transaction = transaction;
                        cmdUpdate.CommandText = "UPDATE Produits SET Quantite = Quantite - @qte WHERE Id = @id";
                        cmdUpdate.Parameters.AddWithValue("@qte", item.Quantite);
                        cmdUpdate.Parameters.AddWithValue("@id", item.ProduitId);
                        cmdUpdate.ExecuteNonQuery();
                    }

                    // --- MECANISME DES CASIERS NON QUANTIFIES (Boissons) ---
                    var itemsConsignes = Panier.Where(p => !string.IsNullOrEmpty(p.TypeEmballage) && p.TypeEmballage != "-")
                                                       .GroupBy(p => p.TypeEmballage)
                                                       .ToList();

                    // Crate debts are kept only for a real client. The walk-in entry with Id 0
                    // skips this whole block.
                    if (itemsConsignes.Any() && clientIdFinal != 0)
                    {
                        foreach (var groupe in itemsConsignes)
                        {
                            string marque = groupe.Key;
                            double totalCaissesVendues = groupe.Sum(item => item.Quantite);

                            // S'assurer que le casier cible existe dans l'onglet Stock Casiers
                            long casierCibleId = 0;
                            // Finds the crate row by brand. LIMIT 1 takes the first match when
                            // several rows share a brand.
                            using (var cmdGetCasier = connection.CreateCommand())
                            {
                                cmdGetCasier.Transaction = transaction;
                                cmdGetCasier.CommandText = "SELECT Id FROM Casiers WHERE Marque = @marque LIMIT 1";
                                cmdGetCasier.Parameters.AddWithValue("@marque", marque);
                                var res = cmdGetCasier.ExecuteScalar();
                                if (res != null) casierCibleId = Convert.ToInt64(res);
                            }

                            // Si le casier n'existait pas, on le crée à la volée dans Casiers
                            if (casierCibleId == 0)
                            {
                                using var cmdNewCasier = connection.CreateCommand();
                                cmdNewCasier.Transaction = transaction;
                                cmdNewCasier.CommandText = "INSERT INTO Casiers (Marque, Quantite) VALUES (@marque, 0); SELECT last_insert_rowid();";
                                cmdNewCasier.Parameters.AddWithValue("@marque", marque);
                                casierCibleId = (long)cmdNewCasier.ExecuteScalar();
                            }

                            // Vérifier si une dette pour ce client sur ce casier existe déjà dans DettesCasiers
                            long detteId = 0;
                            using (var cmdGetDette = connection.CreateCommand())
                            {
                                cmdGetDette.Transaction = transaction;
                                cmdGetDette.CommandText = "SELECT Id FROM DettesCasiers WHERE TierId = @tId AND CasierId = @cId AND TypeTier = 'Client'";
                                cmdGetDette.Parameters.AddWithValue("@tId", clientIdFinal);
                                cmdGetDette.Parameters.AddWithValue("@cId", casierCibleId);
                                var res = cmdGetDette.ExecuteScalar();
                                if (res != null) detteId = Convert.ToInt64(res);
                            }

                            // Adds to the client's existing debt for this crate, or else inserts a
                            // new debt row. @qte is added after the branch because both statements
                            // use it.
                            using (var cmdDette = connection.CreateCommand())
                            {
                                cmdDette.Transaction = transaction;
                                if (detteId > 0)
                                {
                                    cmdDette.CommandText = "UPDATE DettesCasiers SET QuantiteDue = QuantiteDue + @qte WHERE Id = @id";
                                    cmdDette.Parameters.AddWithValue("@id", detteId);
                                }
                                else
                                {
                                    cmdDette.CommandText = "INSERT INTO DettesCasiers (TierId, TierNom, TypeTier, CasierId, Marque, QuantiteDue) VALUES (@tId, @tNom, 'Client', @cId, @marque, @qte)";
                                    cmdDette.Parameters.AddWithValue("@tId", clientIdFinal);
                                    cmdDette.Parameters.AddWithValue("@tNom", clientNomFinal);
                                    cmdDette.Parameters.AddWithValue("@cId", casierCibleId);
                                    cmdDette.Parameters.AddWithValue("@marque", marque);
                                }
                                cmdDette.Parameters.AddWithValue("@qte", totalCaissesVendues);
                                cmdDette.ExecuteNonQuery();
                            }

                            // Décrémenter les casiers physiques disponibles dans le cellier
                            using (var cmdDecrementCasier = connection.CreateCommand())
                            {
                                cmdDecrementCasier.Transaction = transaction;
                                cmdDecrementCasier.CommandText = "UPDATE Casiers SET Quantite = Quantite - @qte WHERE Id = @cId";
                                cmdDecrementCasier.Parameters.AddWithValue("@qte", totalCaissesVendues);
                                cmdDecrementCasier.Parameters.AddWithValue("@cId", casierCibleId);
                                cmdDecrementCasier.ExecuteNonQuery();
                            }
                        }
                    }

                    // The commit comes before any UI reset. BtnClear then empties the form, and
                    // LoadCatalogue rereads stock so the cards show the decremented quantities.
                    transaction.Commit();
                    MessageBox.Show($"Vente enregistrée avec succès !\nRéférence : {refFacture}", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);

                    BtnClear_Click(null, null);
                    LoadCatalogue();
                }
                catch (Exception ex)
                {
                    // Rolling back drops the invoice, its lines, the stock changes and the crate
                    // changes together. The cart and selections stay as they were, so the sale can
                    // be retried.
                    transaction.Rollback();
                    MessageBox.Show($"Erreur lors de l'encaissement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
