/*
 * Shows the invoices attached to one closing (clôture) in a grid. Each row gives the client,
 * total, payment mode, amount paid and a comma-separated summary of the invoice's item lines. Data
 * is loaded once from the given SQLite file during construction.
 */
using System.Collections.ObjectModel; 
using System.Windows; 
using Microsoft.Data.Sqlite; 

namespace IxmeVo 
{ 
    public partial class ClotureDetailWindow : Window 
    { 
        public ObservableCollection<FinanceModel> TransactionsList { get; set; } 

        public ClotureDetailWindow(string dbPath, int clotureId, string dateCloture) 
        { 
            InitializeComponent(); 
            TxtTitre.Text = "Transactions de la clôture du " + dateCloture; 
            
            TransactionsList = new ObservableCollection<FinanceModel>(); 
            GridDetails.ItemsSource = TransactionsList; 
            
            LoadClotureDetails(dbPath, clotureId); 
        } 

        private void LoadClotureDetails(string dbPath, int clotureId) 
        { 
            using (var conn = new SqliteConnection($"Data Source={dbPath}")) 
            { 
                conn.Open(); 
                // LEFT JOIN keeps invoices without detail lines; their GROUP_CONCAT is NULL and
                // becomes empty text. Each detail shows as its name followed by its quantity in
                // parentheses, and invoices are listed by descending Id.
                using (var cmd = conn.CreateCommand()) 
                { 
                    // GROUP_CONCAT pour afficher les articles (ex: "Bon (2.0)") 
                    cmd.CommandText = @" 
                        SELECT  
                            f.ClientNom, f.Total, f.ModePaiement, f.MontantVerse, 
                            GROUP_CONCAT(d.NomProduit || ' (' || d.Quantite || ')', ', ') AS Details
                        FROM Factures f 
                        LEFT JOIN FactureDetails d ON f.Id = d.FactureId
                        WHERE f.ClotureId = @cId 
                        GROUP BY f.Id 
                        ORDER BY f.Id DESC"; 
                        
                    cmd.Parameters.AddWithValue("@cId", clotureId); 

                    using (var reader = cmd.ExecuteReader())
                    { 
                        while (reader.Read()) 
                        { 
                            // NULL columns fall back to "Inconnu", 0, "Espèces", 0 and empty
                            // details.
                            TransactionsList.Add(new FinanceModel 
                            { 
                                Client = reader.IsDBNull(0) ? "Inconnu" : reader.GetString(0), 
                                TotalVente = reader.IsDBNull(1) ? 0 : reader.GetDouble(1), 
                                ModePaiement = reader.IsDBNull(2) ? "Espèces" : reader.GetString(2), 
                                Acompte = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                                Details = reader.IsDBNull(4) ? "" : reader.GetString(4) 
                            }); 
                        } 
                    } 
                } 
            } 
        } 
    } 
}
