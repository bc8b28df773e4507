/*
 * Manages contacts kept in the Tiers table of the SQLite file at the given path, split by TypeTier
 * into three observable lists shown in three grids. Each load, search keystroke or saved change
 * opens a fresh connection and rebuilds all three lists through LoadContacts. Adding and editing
 * share one popup overlay; _editingContactId, set by the add or edit button before the popup
 * shows, tells the save handler whether to insert a row or update that Id.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    /// <summary>
    /// One Tiers row; null text columns are read as empty strings.
    /// </summary>
    public class ContactModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string TypeTier { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
    }

    public partial class TiersView : UserControl
    {
        private string _dbPath;
        public ObservableCollection<ContactModel> ClientsList { get; set; }
        public ObservableCollection<ContactModel> FournisseursList { get; set; }
        public ObservableCollection<ContactModel> PousseursList { get; set; }

        /// <summary>
        /// Zero means the popup creates a new contact; any other value is the Id of the row being
        /// edited.
        /// </summary>
        private int _editingContactId = 0;

        public TiersView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            ClientsList = new ObservableCollection<ContactModel>();
            FournisseursList = new ObservableCollection<ContactModel>();
            PousseursList = new ObservableCollection<ContactModel>();

            // The grids stay bound to these instances, so loads clear and refill them instead of
            // replacing them.
            GridClients.ItemsSource = ClientsList;
            GridFournisseurs.ItemsSource = FournisseursList;
            GridPousseurs.ItemsSource = PousseursList;

            LoadContacts();
        }

        /// <summary>
        /// Filtering happens in memory after reading every row, as a case-insensitive substring
        /// match on Nom: filter "dia" keeps "Diallo" and "Nadia". Rows come sorted by Nom, and a
        /// row whose TypeTier is not exactly one of the three names is read but lands in no list.
        /// </summary>
        private void LoadContacts(string filter = "")
        {
            // Clearing first makes each call replace the lists rather than append to them.
            ClientsList.Clear();
            FournisseursList.Clear();
            PousseursList.Clear();

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Id, Nom, TypeTier, Telephone, Adresse FROM Tiers ORDER BY Nom";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var c = new ContactModel
                            {
                                Id = r.GetInt32(0),
                                Nom = r.IsDBNull(1) ? "" : r.GetString(1),
                                TypeTier = r.IsDBNull(2) ? "" : r.GetString(2),
                                Telephone = r.IsDBNull(3) ? "" : r.GetString(3),
                                Adresse = r.IsDBNull(4) ? "" : r.GetString(4)
                            };

                            if (string.IsNullOrEmpty(filter) || c.Nom.ToLower().Contains(filter.ToLower()))
                            {
                                if (c.TypeTier == "Client") ClientsList.Add(c);
                                else if (c.TypeTier == "Fournisseur") FournisseursList.Add(c);
                                else if (c.TypeTier == "Pousseur") PousseursList.Add(c);
                            }
                        }
                    }
                }
            }
        }

        private void TxtSearchTier_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimming makes "  dia " act like "dia", and an empty box shows every contact; each
            // keystroke rereads the whole table.
            LoadContacts(TxtSearchTier.Text.Trim());
        }

        private void BtnAddTier_Click(object sender, RoutedEventArgs e)
        {
            _editingContactId = 0;
            TxtPopupTitle.Text = "Ajouter un contact";
            TxtNomPopup.Text = "";
            TxtTelPopup.Text = "";
            TxtAdressePopup.Text = "";
            // Index 0 corresponds to Client, matching the mapping used when editing.
            CmbTypePopup.SelectedIndex = 0;
            PopupOverlay.Visibility = Visibility.Visible;
        }

        private void BtnEditTier_Click(object sender, RoutedEventArgs e)
        {
            // Edit and delete buttons live in grid rows, so their DataContext is the row's
            // ContactModel; any other sender is ignored.
            if (sender is Button btn && btn.DataContext is ContactModel c)
            {
                _editingContactId = c.Id;
                TxtPopupTitle.Text = "Modifier le contact";
                TxtNomPopup.Text = c.Nom;
                TxtTelPopup.Text = c.Telephone;
                TxtAdressePopup.Text = c.Adresse;
                // A TypeTier matching none of the three leaves the combo box on its previous
                // selection.
                if (c.TypeTier == "Client") CmbTypePopup.SelectedIndex = 0;
                else if (c.TypeTier == "Fournisseur") CmbTypePopup.SelectedIndex = 1;
                else if (c.TypeTier == "Pousseur") CmbTypePopup.SelectedIndex = 2;

                PopupOverlay.Visibility = Visibility.Visible;
            }
        }

        private void BtnCancelPopup_Click(object sender, RoutedEventArgs e)
        {
            // _editingContactId is left as is; the next add or edit sets it again before the popup
            // reopens.
            PopupOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnSavePopup_Click(object sender, RoutedEventArgs e)
        {
            string nom = TxtNomPopup.Text.Trim();
            // The saved type is the selected item's displayed text, so that text must be exactly
            // Client, Fournisseur or Pousseur for the contact to reappear in a list after reload.
            string type = (CmbTypePopup.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            string tel = TxtTelPopup.Text.Trim();
            string adresse = TxtAdressePopup.Text.Trim();

            // Phone and address may be empty; only name and type are required.
            if (string.IsNullOrEmpty(nom) || string.IsNullOrEmpty(type))
            {
                MessageBox.Show("Le nom et le type de contact sont obligatoires.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    if (_editingContactId == 0)
                    {
                        cmd.CommandText = "INSERT INTO Tiers (Nom, TypeTier, Telephone, Adresse) VALUES (@nom, @type, @tel, @adresse)";
                    }
                    else
                    {
                        cmd.CommandText = "UPDATE Tiers SET Nom = @nom, TypeTier = @type, Telephone = @tel, Adresse = @adresse WHERE Id = @id";
                        // Id is bound only for updates; the other four parameters serve both
                        // statements.
                        cmd.Parameters.AddWithValue("@id", _editingContactId);
                    }
                    cmd.Parameters.AddWithValue("@nom", nom);
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@tel", tel);
                    cmd.Parameters.AddWithValue("@adresse", adresse);
                    cmd.ExecuteNonQuery();
                }
            }

            PopupOverlay.Visibility = Visibility.Collapsed;
            // The reload uses no filter, so all contacts show even while the search box still
            // holds text.
            LoadContacts();
        }

        private void BtnDeleteTier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ContactModel c)
            {
                // The row is deleted only after the user answers Yes; the lists are then reloaded
                // unfiltered.
                if (MessageBox.Show($"Voulez-vous vraiment supprimer {c.Nom} de vos contacts ?", "Suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM Tiers WHERE Id = @id";
                            cmd.Parameters.AddWithValue("@id", c.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    LoadContacts();
                }
            }
        }
    }
}
