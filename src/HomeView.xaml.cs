/*
 * Fills the home dashboard: the number and total of today's invoices, and the products at or below
 * their alert level. A "no alert" text shows when that list is empty. Both queries share the one
 * connection opened in LoadData.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    public partial class HomeView : UserControl
    {
        private string _dbPath;

        public ObservableCollection<ProduitModel> ProduitsEnAlerte { get; set; }

        /// <summary>
        /// The figures are read once here; the dashboard builds a new view each time it is shown.
        /// </summary>
        public HomeView(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            ProduitsEnAlerte = new ObservableCollection<ProduitModel>();
            GridAlertes.ItemsSource = ProduitsEnAlerte;

            LoadData();
        }

        private void LoadData()
        {
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                // The till stores DateFacture as "dd/MM/yyyy HH:mm", so today's sales start with
                // today's date.
                cmd.CommandText = "SELECT COUNT(*), SUM(Total) FROM Factures WHERE DateFacture LIKE @jour";
                // Today's date in the stored format, followed by %, makes a LIKE prefix match that
                // ignores the time part.
                cmd.Parameters.AddWithValue("@jour", DateTime.Now.ToString("dd/MM/yyyy") + "%");
                using var reader = cmd.ExecuteReader();
                // An aggregate query without GROUP BY always returns one row, so Read is not
                // checked; with no matching invoice, COUNT gives 0 and SUM gives NULL, which is
                // shown as 0.
                reader.Read();
                TxtNombreVentes.Text = $"{reader.GetInt64(0)} vente(s)";
                TxtTotalVentes.Text = $"{(reader.IsDBNull(1) ? 0 : reader.GetDouble(1)):N0} FCFA";
            }

            using (var cmd = conn.CreateCommand())
            {
                // A product with no alert level (0) is never reported.
                cmd.CommandText = "SELECT Nom, Quantite, StockAlerte FROM Produits WHERE StockAlerte > 0 AND Quantite <= StockAlerte ORDER BY Nom";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // The WHERE clause drops rows whose StockAlerte is NULL, since NULL > 0 is not
                    // true, so that column is read without a null check.
                    ProduitsEnAlerte.Add(new ProduitModel
                    {
                        Nom = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        Quantite = reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
                        StockAlerte = reader.GetDouble(2)
                    });
                }
            }

            // The message shows only when no product is at or below its alert level.
            TxtAucuneAlerte.Visibility = ProduitsEnAlerte.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
