/*
 * Shows a point-of-sale history stored in a SQLite file whose path comes from the constructor,
 * split across three tabs: past sales with their lines, sales that still owe money, and client
 * payment records. Each load method clears its ObservableCollection and refills it through a fresh
 * connection. The three list grids are bound to these collections except while a search box swaps
 * in a filtered list. Selecting a sale loads its lines into VenteDetailsList, and both cancelling
 * and ticket printing read that list, so they depend on that selection having run first. Recording
 * a payment or cancelling a sale changes the tables inside one transaction and then reloads the
 * affected lists.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Path of the SQLite file. Each database method opens its own short-lived connection with
        /// it rather than keeping one open.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// Backing collections for the grids. Each load method clears and refills its collection in
        /// place, so the bindings set in the constructor keep pointing at the same instance.
        /// </summary>
        public ObservableCollection<VenteModel> HistoriqueVentes { get; set; }
        public ObservableCollection<VenteDetailModel> VenteDetailsList { get; set; }
        public ObservableCollection<VenteModel> ListeCredits { get; set; }
        public ObservableCollection<ReglementModel> HistoriquePaiementsList { get; set; }

        public SalesView(string dbPath)
        {
            // InitializeComponent must run first because it creates the grids and buttons used
            // below. The tables are ensured before the three loads because those loads query them.
            InitializeComponent();
            _dbPath = dbPath;
            
            HistoriqueVentes = new ObservableCollection<VenteModel>();
            VenteDetailsList = new ObservableCollection<VenteDetailModel>();
            ListeCredits = new ObservableCollection<VenteModel>();
            HistoriquePaiementsList = new ObservableCollection<ReglementModel>();

            // The grids are bound to the collections directly. The search handlers later replace
            // ItemsSource with filtered lists and restore these collections when the box is
            // emptied.
            GridListeVentes.ItemsSource = HistoriqueVentes;
            GridDetailsVente.ItemsSource = VenteDetailsList;
            GridListeCredits.ItemsSource = ListeCredits;
            GridHistoriquePaiements.ItemsSource = HistoriquePaiementsList;

            InitializeDatabase();
            LoadHistoriqueVentes();
            LoadCredits();
            LoadHistoriquePaiements();
        }

        private void InitializeDatabase()
        {
            // Creates the three tables only if they are absent, leaving existing tables and their
            // rows untouched. The whole batch of CREATE statements is sent in the single
            // ExecuteNonQuery below.
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Factures (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Reference TEXT,
                            DateFacture TEXT,
                            ClientId INTEGER,
                            ClientNom TEXT,
                            Total REAL,
                            ModePaiement TEXT,
                            MontantVerse REAL,
                            ResteAPayer REAL,
                            ClotureId INTEGER DEFAULT 0,
                            EstValide INTEGER DEFAULT 0,
                            IsCloture INTEGER DEFAULT 0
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
                    ";
                    cmd.ExecuteNonQuery();

                    try
                    {
                        // Where Reglements already exists without FactureRef, the CREATE above
                        // leaves it as it is, so this ALTER adds the column. Where the column
                        // already exists, SQLite rejects the ALTER and the empty catch ignores
                        // that error.
                        cmd.CommandText = "ALTER TABLE Reglements ADD COLUMN FactureRef TEXT;";
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                }
            }
        }

        // --- GESTION DES ONGLETS ---
        private void TabHistorique_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each tab handler underlines its own header, greys and unbolds the other two, and
            // shows only its own view. This one sets no border brush, so its underline uses the
            // brush the header already carries. Unlike the other two tabs, it does not reload its
            // list.
            TabHistorique.BorderThickness = new Thickness(0, 0, 0, 2);
            TxtTabHistorique.Foreground = Brushes.White;
            TxtTabHistorique.FontWeight = FontWeights.Bold;

            TabCredits.BorderThickness = new Thickness(0);
            TxtTabCredits.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabCredits.FontWeight = FontWeights.Normal;

            TabPaiements.BorderThickness = new Thickness(0);
            TxtTabPaiements.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabPaiements.FontWeight = FontWeights.Normal;

            ViewHistorique.Visibility = Visibility.Visible;
            ViewCredits.Visibility = Visibility.Collapsed;
            ViewHistoriquePaiements.Visibility = Visibility.Collapsed;
        }

        private void TabCredits_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TabCredits.BorderThickness = new Thickness(0, 0, 0, 2);
            TabCredits.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4C4C"));
            TxtTabCredits.Foreground = Brushes.White;
            TxtTabCredits.FontWeight = FontWeights.Bold;

            TabHistorique.BorderThickness = new Thickness(0);
            TxtTabHistorique.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabHistorique.FontWeight = FontWeights.Normal;

            TabPaiements.BorderThickness = new Thickness(0);
            TxtTabPaiements.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabPaiements.FontWeight = FontWeights.Normal;

            ViewHistorique.Visibility = Visibility.Collapsed;
            ViewCredits.Visibility = Visibility.Visible;
            ViewHistoriquePaiements.Visibility = Visibility.Collapsed;

            // Credits are reloaded each time this tab opens, so the list reflects payments and
            // edits made since it was last filled.
            LoadCredits();
        }

        private void TabPaiements_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TabPaiements.BorderThickness = new Thickness(0, 0, 0, 2);
            TabPaiements.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4DA8DA")); // Bleu électrique
            TxtTabPaiements.Foreground = Brushes.White;
            TxtTabPaiements.FontWeight = FontWeights.Bold;

            TabHistorique.BorderThickness = new Thickness(0);
            TxtTabHistorique.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabHistorique.FontWeight = FontWeights.Normal;

            TabCredits.BorderThickness = new Thickness(0);
            TxtTabCredits.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA"));
            TxtTabCredits.FontWeight = FontWeights.Normal;

            ViewHistorique.Visibility = Visibility.Collapsed;
            ViewCredits.Visibility = Visibility.Collapsed;
            ViewHistoriquePaiements.Visibility = Visibility.Visible;

            // The payment journal is reloaded on every visit for the same reason as the credits
            // tab.
            LoadHistoriquePaiements();
        }

        // --- HISTORIQUE ET MODIFICATION ---
        private void LoadHistoriqueVentes()
        {
            // Clearing and refilling keeps the same collection instance, so the grid binding stays
            // valid. Rows come newest first by Id.
            HistoriqueVentes.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, Reference, DateFacture, ClientId, ClientNom, Total, ModePaiement, MontantVerse, ResteAPayer FROM Factures ORDER BY Id DESC";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Null columns get defaults (empty strings, zeros, "Client Divers" for
                            // the name), so the search filter can call ToLower on Reference and
                            // ClientNom without null checks. Id is read unchecked because it is
                            // the integer primary key.
                            HistoriqueVentes.Add(new VenteModel
                            {
                                Id = reader.GetInt32(0),
                                Reference = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                DateVente = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                ClientId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                ClientNom = reader.IsDBNull(4) ? "Client Divers" : reader.GetString(4),
                                Total = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                                ModePaiement = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                MontantVerse = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                                ResteAPayer = reader.IsDBNull(8) ? 0 : reader.GetDouble(8)
                            });
                        }
                    }
                }
            }
        }

        private void GridListeVentes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Details are cleared first, so a deselection or a switch to another sale never shows
            // the previous sale's lines.
            VenteDetailsList.Clear();
            // The cancel, edit and reprint buttons are enabled only while a sale is selected; the
            // else branch disables them once the selection is cleared.
            if (GridListeVentes.SelectedItem is VenteModel vente)
            {
                BtnAnnulerVente.IsEnabled = true;
                BtnModifierVente.IsEnabled = true;
                BtnReprint.IsEnabled = true;

                using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // This list is what BtnAnnulerVente_Click puts back into stock and
                        // CreerTicketDeCaisse prints, so those handlers act on the lines of the
                        // sale selected here.
                        cmd.CommandText = "SELECT ProduitId, NomProduit, PrixUnitaire, Quantite, TotalLigne FROM FactureDetails WHERE FactureId = @id";
                        cmd.Parameters.AddWithValue("@id", vente.Id);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                VenteDetailsList.Add(new VenteDetailModel
                                {
                                    ProduitId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                    NomProduit = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    PrixUnitaire = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                                    Quantite = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                                    TotalLigne = reader.IsDBNull(4) ? 0 : reader.GetDouble(4)
                                });
                            }
                        }
                    }
                }
            }
            else
            {
                BtnAnnulerVente.IsEnabled = false;
                BtnModifierVente.IsEnabled = false;
                BtnReprint.IsEnabled = false;
            }
        }

        private void TxtSearchVente_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search is case-insensitive because both the typed text and the fields are
            // lowered. An empty or whitespace-only box rebinds the full collection.
            string search = TxtSearchVente.Text.ToLower().Trim();
            if (string.IsNullOrEmpty(search))
            {
                GridListeVentes.ItemsSource = HistoriqueVentes;
                return;
            }

            // For example, typing "dup" matches a client named "Dupont" or a reference containing
            // "DUP". ToList takes a snapshot, so the grid shows a plain list that does not follow
            // later changes to HistoriqueVentes until the box is edited again.
            var filtrees = HistoriqueVentes.Where(v =>
                v.Reference.ToLower().Contains(search) ||
                v.ClientNom.ToLower().Contains(search)
            ).ToList();
            
            GridListeVentes.ItemsSource = filtrees;
            // Filtering drops the previous selection, so the details are cleared and the buttons
            // disabled to match.
            VenteDetailsList.Clear();
            BtnAnnulerVente.IsEnabled = false;
            BtnModifierVente.IsEnabled = false;
            BtnReprint.IsEnabled = false;
        }

        private void BtnAnnulerVente_Click(object sender, RoutedEventArgs e)
        {
            if (GridListeVentes.SelectedItem is VenteModel vente)
            {
                // After confirmation, stock restoration and deletion run in one transaction:
                // either every update and delete applies, or on any exception the rollback leaves
                // the database as it was.
                if (MessageBox.Show($"Confirmez-vous l'annulation complète du ticket {vente.Reference} ?\nLes articles seront remis en stock.", "Annulation Vente", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        conn.Open();
                        using var transaction = conn.BeginTransaction();
                        try
                        {
                            // Stock is restored from the lines loaded at selection time. For
                            // example, a line with Quantite 3 on a product holding 10 brings that
                            // product back to 13.
                            foreach (var item in VenteDetailsList)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    cmd.CommandText = "UPDATE Produits SET Quantite = Quantite + @qte WHERE Id = @id";
                                    cmd.Parameters.AddWithValue("@qte", item.Quantite);
                                    cmd.Parameters.AddWithValue("@id", item.ProduitId);
                                    cmd.ExecuteNonQuery();
                                }
                            }

                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // The invoice lines and then the invoice row itself are removed by
                                // the sale's Id, on the same transaction as the stock updates.
                                cmd.CommandText = "DELETE FROM FactureDetails WHERE FactureId = @id";
                                cmd.Parameters.AddWithValue("@id", vente.Id);
                                cmd.ExecuteNonQuery();
                            }

                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = "DELETE FROM Factures WHERE Id = @id";
                                cmd.Parameters.AddWithValue("@id", vente.Id);
                                cmd.ExecuteNonQuery();
                            }

                            transaction.Commit();
                            MessageBox.Show("Vente annulée et stock restitué avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                            // All three lists are reloaded because the removed sale may also have
                            // been among the credits. The details and buttons are reset since the
                            // selected row no longer exists.
                            LoadHistoriqueVentes();
                            LoadCredits();
                            LoadHistoriquePaiements();
                            VenteDetailsList.Clear();
                            BtnAnnulerVente.IsEnabled = false;
                            BtnModifierVente.IsEnabled = false;
                            BtnReprint.IsEnabled = false;
                        }
                        catch (Exception ex)
                        {
                            // Rollback undoes every stock update and delete made so far, so the
                            // sale stays listed and its stock unchanged.
                            transaction.Rollback();
                            MessageBox.Show("Erreur lors de l'annulation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        private void BtnModifierVente_Click(object sender, RoutedEventArgs e)
        {
            if (GridListeVentes.SelectedItem is VenteModel vente)
            {
                // ShowDialog blocks until the edit window closes, so the reloads that follow see
                // whatever it saved. The selection state is then reset because the reloaded rows
                // are new objects.
                new EditVenteWindow(_dbPath, vente.Id, vente.Reference, vente.ClientNom).ShowDialog();
                LoadHistoriqueVentes();
                LoadCredits();
                VenteDetailsList.Clear();
                BtnAnnulerVente.IsEnabled = false;
                BtnModifierVente.IsEnabled = false;
                BtnReprint.IsEnabled = false;
            }
        }

        private void BtnReprint_Click(object sender, RoutedEventArgs e)
        {
            if (GridListeVentes.SelectedItem is VenteModel selectedVente)
            {
                // These are the defaults for the ticket header and footer. A Parametres row
                // overrides them column by column, but a null address or contact becomes empty and
                // is then left off the ticket.
                string nom = "MON DÉPÔT", adresse = "", contact = "", msg1 = "Merci pour votre visite !", msg2 = "À bientôt.";
                using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT NomDepot, Adresse, Contact, MessageTicket1, MessageTicket2 FROM Parametres LIMIT 1";
                        // If reading the settings throws, the catch keeps the defaults, so a
                        // ticket can still be previewed.
                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    nom = reader.IsDBNull(0) ? nom : reader.GetString(0);
                                    adresse = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                    contact = reader.IsDBNull(2) ? "" : reader.GetString(2);
                                    msg1 = reader.IsDBNull(3) ? msg1 : reader.GetString(3);
                                    msg2 = reader.IsDBNull(4) ? msg2 : reader.GetString(4);
                                }
                            }
                        }
                        catch { }
                    }
                }

                // The ticket is first laid out 300 wide with 15 padding for the on-screen preview.
                // The print handler later replaces this width with the paper width.
                FlowDocument doc = CreerTicketDeCaisse(selectedVente, nom, adresse, contact, msg1, msg2);
                doc.PageWidth = 300;
                doc.PagePadding = new Thickness(15);
                doc.Background = Brushes.White;

                // Créer une fenêtre d'aperçu (Preview) premium
                Window previewWindow = new Window
                {
                    Title = "Aperçu du Ticket - " + selectedVente.Reference,
                    Width = 450,
                    Height = 650,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = (Brush)new BrushConverter().ConvertFrom("#161623")
                };

                // The grid has two rows: the viewer takes all remaining height, and the print
                // button sits below at its natural height.
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Viewer du document
                var docViewer = new FlowDocumentScrollViewer
                {
                    Document = doc,
                    Margin = new Thickness(20),
                    Background = Brushes.White,
                    Foreground = Brushes.Black,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                Grid.SetRow(docViewer, 0);
                grid.Children.Add(docViewer);

                // Bouton Imprimer du ticket
                var btnImprimerTicket = new Button
                {
                    Content = "🖨️ Lancer l'impression",
                    Height = 45,
                    Margin = new Thickness(20, 0, 20, 20),
                    Background = (Brush)new BrushConverter().ConvertFrom("#11998E"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 16,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // The template replaces the standard button look with a Border. Its background is
                // template-bound to the button's Background and its corners are rounded to 8, with
                // the content centred. The standard hover and press visuals therefore no longer
                // apply.
                var template = new ControlTemplate(typeof(Button));
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(presenterFactory);
                template.VisualTree = borderFactory;
                btnImprimerTicket.Template = template;

                btnImprimerTicket.Click += (s, ev) =>
                {
                    PrintDialog printDialog = new PrintDialog();
                    if (printDialog.ShowDialog() == true)
                    {
                        // PrintableAreaWidth is in device-independent units (1/96 inch). Values
                        // outside 100 to 350 fall back to 280, so a printer reporting 793 prints
                        // the ticket 280 wide instead of stretching it across the page.
                        double largeurPapier = printDialog.PrintableAreaWidth;
                        if (largeurPapier > 350 || largeurPapier < 100) 
                        {
                            largeurPapier = 280; 
                        }
                        doc.PageWidth = largeurPapier; 

                        // FlowDocument supplies its paginator through IDocumentPaginatorSource,
                        // which is what PrintDocument needs. The ticket reference becomes part of
                        // the job name.
                        IDocumentPaginatorSource idpSource = doc;
                        printDialog.PrintDocument(idpSource.DocumentPaginator, "Ticket_" + selectedVente.Reference);
                        // The preview closes only after printing; cancelling the print dialog
                        // leaves it open.
                        previewWindow.Close();
                    }
                };

                Grid.SetRow(btnImprimerTicket, 1);
                grid.Children.Add(btnImprimerTicket);

                previewWindow.Content = grid;
                // The preview is modal, so the click handler returns only after it is closed.
                previewWindow.ShowDialog();
            }
        }

        private FlowDocument CreerTicketDeCaisse(VenteModel vente, string nom, string adresse, string contact, string msg1, string msg2)
        { 
            // Builds the ticket in Consolas at size 12: a centred header, sale details, a line
            // table, totals and footer messages, with dash rules between sections. The line items
            // come from VenteDetailsList rather than from the vente argument, so this must be
            // called while that list holds the lines of the same sale.
            FlowDocument doc = new FlowDocument();
            doc.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            doc.FontSize = 12; 

            Paragraph pTitre = new Paragraph();
            pTitre.TextAlignment = TextAlignment.Center;
            pTitre.Inlines.Add(new Run(nom + "\n") { FontSize = 18, FontWeight = FontWeights.Bold });
            if (!string.IsNullOrWhiteSpace(adresse)) pTitre.Inlines.Add(new Run(adresse + "\n"));
            if (!string.IsNullOrWhiteSpace(contact)) pTitre.Inlines.Add(new Run("Tel: " + contact + "\n"));
            doc.Blocks.Add(pTitre);

            doc.Blocks.Add(new Paragraph(new Run("---------------------------------")) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });

            Paragraph pInfos = new Paragraph();
            pInfos.Margin = new Thickness(0, 5, 0, 5);
            pInfos.Inlines.Add(new Run("Date   : " + vente.DateVente + "\n"));
            pInfos.Inlines.Add(new Run("Ticket : " + vente.Reference + "\n"));
            pInfos.Inlines.Add(new Run("Client : " + vente.ClientNom));
            doc.Blocks.Add(pInfos);

            doc.Blocks.Add(new Paragraph(new Run("---------------------------------")) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });

            Table tableProduits = new Table();
            // Star widths split the available width 15:55:30. With the preview's 300 width less 15
            // padding on each side, 270 remain, giving about 40.5, 148.5 and 81 for quantity, name
            // and line total.
            tableProduits.Columns.Add(new TableColumn { Width = new GridLength(15, GridUnitType.Star) });
            tableProduits.Columns.Add(new TableColumn { Width = new GridLength(55, GridUnitType.Star) });
            tableProduits.Columns.Add(new TableColumn { Width = new GridLength(30, GridUnitType.Star) });
            TableRowGroup rowGroup = new TableRowGroup();

            foreach (var item in VenteDetailsList)
            {
                TableRow row = new TableRow();
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.Quantite.ToString())) { Margin = new Thickness(0) }));
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.NomProduit)) { Margin = new Thickness(0) }));
                // N0 rounds to whole units with the culture's group separator, so 12500.4 shows as
                // 12,500 under an English culture. The quantity uses plain ToString and keeps any
                // decimals.
                row.Cells.Add(new TableCell(new Paragraph(new Run(item.TotalLigne.ToString("N0"))) { TextAlignment = TextAlignment.Right, Margin = new Thickness(0) }));
                rowGroup.Rows.Add(row);
            }
            tableProduits.RowGroups.Add(rowGroup);
            doc.Blocks.Add(tableProduits);

            doc.Blocks.Add(new Paragraph(new Run("---------------------------------")) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });

            Paragraph pTotal = new Paragraph();
            pTotal.TextAlignment = TextAlignment.Right;
            pTotal.Margin = new Thickness(0, 5, 0, 5);
            pTotal.Inlines.Add(new Run($"TOTAL : {vente.Total:N0} FCFA\n") { FontSize = 14, FontWeight = FontWeights.Bold });
            
            // A sale that still owes money shows the paid part and the remainder in bold. For
            // example, a 10000 total with 6000 paid prints a paid line of 6,000 and a remainder
            // line of 4,000. A fully settled sale instead shows one paid line with its payment
            // mode.
            if(vente.ResteAPayer > 0)
            {
                pTotal.Inlines.Add(new Run($"Payé  : {vente.MontantVerse:N0} FCFA\n"));
                pTotal.Inlines.Add(new Run($"Reste : {vente.ResteAPayer:N0} FCFA") { FontWeight = FontWeights.Bold });
            }
            else
            {
                pTotal.Inlines.Add(new Run($"Payé ({vente.ModePaiement}) : {vente.MontantVerse:N0} FCFA"));
            }
            doc.Blocks.Add(pTotal);

            doc.Blocks.Add(new Paragraph(new Run("=================================")) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0) });

            Paragraph pMessages = new Paragraph();
            pMessages.TextAlignment = TextAlignment.Center;
            pMessages.Margin = new Thickness(0, 5, 0, 0);
            // Blank messages are skipped, so a setting cleared to whitespace removes that line
            // from the footer.
            if (!string.IsNullOrWhiteSpace(msg1)) pMessages.Inlines.Add(new Run(msg1 + "\n") { FontStyle = FontStyles.Italic });
            if (!string.IsNullOrWhiteSpace(msg2)) pMessages.Inlines.Add(new Run(msg2) { FontStyle = FontStyles.Italic });
            doc.Blocks.Add(pMessages);

            return doc;
        }

        // --- ENCAISSEMENTS ---
        private void LoadCredits()
        {
            // Only invoices with ResteAPayer above zero are listed, so a sale leaves this list
            // once payments bring its remainder to zero.
            ListeCredits.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, Reference, DateFacture, ClientId, ClientNom, Total, ModePaiement, MontantVerse, ResteAPayer FROM Factures WHERE ResteAPayer > 0 ORDER BY Id DESC";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeCredits.Add(new VenteModel
                            {
                                Id = reader.GetInt32(0),
                                Reference = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                DateVente = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                ClientId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                ClientNom = reader.IsDBNull(4) ? "Client Divers" : reader.GetString(4),
                                Total = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                                ModePaiement = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                MontantVerse = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                                ResteAPayer = reader.IsDBNull(8) ? 0 : reader.GetDouble(8)
                            });
                        }
                    }
                }
            }
            // A search in progress is applied again, so the grid shows the reloaded rows and not
            // the old snapshot with its stale remainders.
            TxtSearchCredit_TextChanged(TxtSearchCredit, null!);
        }

        private void TxtSearchCredit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Uses the same case-insensitive match on reference and client name as the sales
            // search. The filtered snapshot drops the selection, so the payment panel is reset.
            string search = TxtSearchCredit.Text.ToLower().Trim();
            if (string.IsNullOrEmpty(search))
            {
                // With an empty box the full collection is rebound and the panel is left as it is.
                GridListeCredits.ItemsSource = ListeCredits;
                return;
            }

            var filtrees = ListeCredits.Where(c => 
                c.Reference.ToLower().Contains(search) || 
                c.ClientNom.ToLower().Contains(search)
            ).ToList();
            
            GridListeCredits.ItemsSource = filtrees;
            ResetCreditPanel();
        }

        private void GridListeCredits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GridListeCredits.SelectedItem is VenteModel vente)
            {
                TxtCreditRef.Text = vente.Reference;
                TxtCreditClient.Text = vente.ClientNom;
                TxtCreditReste.Text = $"{vente.ResteAPayer:N0} FCFA";
                // The amount box is prefilled with the full remainder, so a single validation
                // settles the sale. Default ToString adds no group separators and the Replace
                // strips any spaces, so double.TryParse in BtnValiderPaiement reads the value back
                // under the same culture.
                TxtMontantPaiement.Text = vente.ResteAPayer.ToString().Replace(" ", "");
                BtnValiderPaiement.IsEnabled = true;
            }
            else
            {
                ResetCreditPanel();
            }
        }

        private void ResetCreditPanel()
        {
            // Restores the placeholder panel and disables validation, so no payment can be posted
            // without a selected credit.
            TxtCreditRef.Text = "---";
            TxtCreditClient.Text = "---";
            TxtCreditReste.Text = "0 FCFA";
            TxtMontantPaiement.Text = "0";
            BtnValiderPaiement.IsEnabled = false;
        }

        private void BtnValiderPaiement_Click(object sender, RoutedEventArgs e)
        {
            if (GridListeCredits.SelectedItem is VenteModel vente)
            {
                // Accepts only a number above zero and at most the remainder loaded for the
                // selected row. For a 10000 remainder, 4000 passes and 12000 is refused.
                if (!double.TryParse(TxtMontantPaiement.Text, out double montant) || montant <= 0)
                {
                    MessageBox.Show("Veuillez saisir un montant de paiement valide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (montant > vente.ResteAPayer)
                {
                    MessageBox.Show("Le montant saisi est supérieur au reste à payer.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Mise à jour de la facture : augmente le versé et réduit le reste
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // Both columns move by the same amount in one statement, so
                                // MontantVerse plus ResteAPayer stays constant. Paying 4000 on a
                                // 10000 remainder leaves 6000 and the sale stays in the credit
                                // list; paying 10000 brings it to 0 and it drops out.
                                cmd.CommandText = "UPDATE Factures SET MontantVerse = MontantVerse + @montant, ResteAPayer = ResteAPayer - @montant WHERE Id = @id";
                                cmd.Parameters.AddWithValue("@montant", montant);
                                cmd.Parameters.AddWithValue("@id", vente.Id);
                                cmd.ExecuteNonQuery();
                            }

                            // Ajout de l'opération dans la journal des règlements avec le FactureRef
                            using (var cmd2 = conn.CreateCommand())
                            {
                                cmd2.Transaction = transaction;
                                // The journal entry carries the client id and the invoice
                                // reference. LoadHistoriquePaiements lists only Client entries
                                // with a non-null FactureRef, so this row appears in the payments
                                // tab. The date is stored as day/month/year text, and the list
                                // sorts by Id rather than by that text.
                                cmd2.CommandText = "INSERT INTO Reglements (TierId, TypeTier, Montant, DateReglement, FactureRef) VALUES (@tId, 'Client', @montant, @date, @ref)";
                                cmd2.Parameters.AddWithValue("@tId", vente.ClientId);
                                cmd2.Parameters.AddWithValue("@montant", montant);
                                cmd2.Parameters.AddWithValue("@date", DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                                cmd2.Parameters.AddWithValue("@ref", vente.Reference);
                                cmd2.ExecuteNonQuery();
                            }

                            // Commit makes the invoice update and the journal entry visible
                            // together; an exception in either one rolls both back.
                            transaction.Commit();
                            MessageBox.Show($"Paiement de {montant:N0} FCFA enregistré avec succès pour le ticket {vente.Reference}.", "Paiement réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                            
                            // All three lists are reloaded because the remainder, the invoice row
                            // and the journal all changed. The panel is reset since the reloaded
                            // credits are new objects and the selection is gone.
                            LoadCredits();
                            LoadHistoriqueVentes();
                            LoadHistoriquePaiements();
                            ResetCreditPanel();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }

        // --- HISTORIQUE DES PAIEMENTS CLIENTS ---
        private void LoadHistoriquePaiements()
        {
            HistoriquePaiementsList.Clear();
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The LEFT JOIN keeps payments whose TierId has no Tiers row, such as a
                    // ClientId of 0, and their null name becomes "Client Divers" below. Entries
                    // without an invoice reference are excluded.
                    cmd.CommandText = @"
                        SELECT r.Id, r.DateReglement, t.Nom, r.Montant, r.FactureRef 
                        FROM Reglements r 
                        LEFT JOIN Tiers t ON r.TierId = t.Id 
                        WHERE r.TypeTier = 'Client' AND r.FactureRef IS NOT NULL 
                        ORDER BY r.Id DESC";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            HistoriquePaiementsList.Add(new ReglementModel
                            {
                                Id = reader.GetInt32(0),
                                DateReglement = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                ClientNom = reader.IsDBNull(2) ? "Client Divers" : reader.GetString(2),
                                Montant = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3),
                                FactureRef = reader.IsDBNull(4) ? "---" : reader.GetString(4)
                            });
                        }
                    }
                }
            }
        }

        private void TxtSearchPaiement_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Matches on invoice reference or client name, both defaulted when null at load so
            // ToLower is always callable. Like the other searches, it binds a snapshot, and an
            // empty box restores the full collection.
            string search = TxtSearchPaiement.Text.ToLower().Trim();
            if (string.IsNullOrEmpty(search))
            {
                GridHistoriquePaiements.ItemsSource = HistoriquePaiementsList;
                return;
            }

            var filtrees = HistoriquePaiementsList.Where(p =>
                p.FactureRef.ToLower().Contains(search) ||
                p.ClientNom.ToLower().Contains(search)
            ).ToList();

            GridHistoriquePaiements.ItemsSource = filtrees;
        }
    }
}
