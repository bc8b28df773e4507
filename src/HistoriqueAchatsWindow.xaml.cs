/*
 * Shows the delivery notes loaded by LivraisonFournisseurModel.Charger with false as its second
 * argument. When a note is selected, a second grid fills with that note's lines, read from
 * FournisseurFinanceDetails by FinanceId. The notes are read once, in the constructor. The lines
 * are queried again on every selection change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    /// <summary>
    /// Read-only history of the delivery notes that StockView records, with their lines.
    /// </summary>
    public partial class HistoriqueAchatsWindow : Window
    {
        private string _dbPath;

        public ObservableCollection<LivraisonFournisseurModel> Livraisons { get; set; }
        public ObservableCollection<VenteDetailModel> Lignes { get; set; }

        public HistoriqueAchatsWindow(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;

            // The notes are loaded only here, so deliveries recorded while the window is open do
            // not appear until it is reopened.
            Livraisons = new ObservableCollection<LivraisonFournisseurModel>(LivraisonFournisseurModel.Charger(_dbPath, false));
            Lignes = new ObservableCollection<VenteDetailModel>();
            GridLivraisons.ItemsSource = Livraisons;
            GridLignes.ItemsSource = Lignes;
        }

        private void GridLivraisons_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The lines are cleared first, so when nothing is selected the second grid is empty
            // instead of still showing the previous note.
            Lignes.Clear();
            if (GridLivraisons.SelectedItem is not LivraisonFournisseurModel livraison) return;

            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT NomProduit, PrixUnitaire, Quantite, TotalLigne FROM FournisseurFinanceDetails WHERE FinanceId = @id";
            cmd.Parameters.AddWithValue("@id", livraison.Id);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The note lines reuse VenteDetailModel; NULL columns become "" or 0.
                Lignes.Add(new VenteDetailModel
                {
                    NomProduit = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    PrixUnitaire = reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
                    Quantite = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    TotalLigne = reader.IsDBNull(3) ? 0 : reader.GetDouble(3)
                });
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e) => Close();
    }
}
