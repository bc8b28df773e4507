/*
 * Adds one contact to the Tiers table of the SQLite file given at construction. Saving requires a
 * non-blank name. It then reads the type from the combo box, stamps today's date and inserts the
 * row with parameters. Finally it sets DialogResult to true, while Cancel sets it to false.
 */
using System;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class AddTiersWindow : Window
    {
        /// <summary>
        /// Path to the SQLite file; each save opens its own connection to it.
        /// </summary>
        private string _dbPath;

        public AddTiersWindow(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            TxtNom.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtNom.Text))
            {
                MessageBox.Show("Veuillez renseigner le nom du contact.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The type is the text of the selected ComboBoxItem. It is null when no item is
            // selected.
            var selectedType = CmbType.SelectedItem as System.Windows.Controls.ComboBoxItem;
            string typeTiers = selectedType?.Content.ToString();
            // The date is stored as dd/MM/yyyy text without a time.
            string date = DateTime.Now.ToString("dd/MM/yyyy");

            using (var conn = new SqliteConnection("Data Source=" + _dbPath))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        INSERT INTO Tiers (TypeTier, Nom, Contact, Adresse, DateCreation) 
                        VALUES (@type, @nom, @tel, @adresse, @date)";
                    
                    cmd.Parameters.AddWithValue("@type", typeTiers);
                    cmd.Parameters.AddWithValue("@nom", TxtNom.Text.Trim());
                    cmd.Parameters.AddWithValue("@tel", TxtTelephone.Text.Trim());
                    cmd.Parameters.AddWithValue("@adresse", TxtAdresse.Text.Trim());
                    cmd.Parameters.AddWithValue("@date", date);
                    
                    cmd.ExecuteNonQuery();
                }
            }

            // When the window was opened with ShowDialog, setting DialogResult closes it and
            // returns true to the caller.
            this.DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;
    }
}
