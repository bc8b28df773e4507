/*
 * Holds purchase models and a receipt window. LigneAchat turns the quantity text a user types into
 * a number and raises change notifications so its line total refreshes. TicketWindow builds a
 * printable receipt for one invoice: its constructor first fills the header and footers from the
 * Informations key-value table, then the invoice fields from Factures and its lines from
 * FactureDetails. Each of the two loading methods opens its own SQLite connection and handles its
 * own errors, so a failure in one leaves the other's results in place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace IxmeVo
{
    // --- MODÈLES ---
    public class ProduitAchatModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public double PrixAchat { get; set; }
        public double QuantiteStock { get; set; }
        public string TypeEmballage { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public string EnStockStr => $"En stock : {QuantiteStock}";
    }

    /// <summary>
    /// A cart line whose Quantite can change only through QuantiteTexte.
    /// </summary>
    public class LigneAchat : System.ComponentModel.INotifyPropertyChanged
    {
        public int ProduitId { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string TypeEmballage { get; set; } = string.Empty;

        private string _quantiteTexte = "";
        /// <summary>
        /// Setting the price raises no notification, so bound totals reflect a new price only after
        /// the quantity text next changes.
        /// </summary>
        public double PrixUnitaire { get; set; }

        public double Quantite => _quantite;
        public string QuantiteTexte
        {
            get { return _quantiteTexte; }
            set
            {
                // Parsing and notifications run only when the text differs. Examples: "2.5"
                // becomes "2,5" and parses as 2.5 under fr-FR; "1.000" becomes "1,000" and gives
                // 1; "-3" parses but fails the non-negative check and gives 0, as do null and
                // "abc".
                if (_quantiteTexte != value)
                {
                    _quantiteTexte = value;
                    OnPropertyChanged("QuantiteTexte");

                    // Conversion sécurisée : accepte virgule et point, Quantité décimale valide, 0 si invalide ou vide
                    if (double.TryParse(value?.Replace('.', ',').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out double q) && q >= 0)
                        _quantite = q;
                    else
                        _quantite = 0;

                    // Both totals are computed properties, so these notifications are their only
                    // way to refresh bound views.
                    OnPropertyChanged("TotalLigne");
                    OnPropertyChanged("TotalLigneStr");
                }
            }
        }

        public double TotalLigne => PrixUnitaire * _quantite;
        /// <summary>
        /// Example: price 1500 and quantity 2.5 give 3750, shown with no decimals in the current
        /// culture; a zero total shows "-".
        /// </summary>
        public string TotalLigneStr => TotalLigne > 0 ? $"{TotalLigne:N0}" : "-";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));

        private double _quantite = 0;
    }

    public class TierModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
    }

    // --- FENÊTRE POPUP TICKET ---
    public partial class TicketWindow : Window
    {
        public TicketWindow(string dbPath, int factureId)
        {
            InitializeComponent();
            LoadDepotInfo(dbPath);
            LoadFacture(dbPath, factureId);
        }

        /// <summary>
        /// Any exception ends the method without a message; since the text blocks are set only
        /// after every row is read, a failure leaves all of them unchanged.
        /// </summary>
        private void LoadDepotInfo(string dbPath)
        {
            try
            {
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT Cle, Valeur FROM Informations";
                    // The phone number is the depot's Contact; this default stays when it is absent.
                    string nom = "MON DÉPÔT", addr = "", tel = "2250000000000", p1 = "Merci de votre visite !", p2 = "Les marchandises vendues ne sont ni reprises ni échangées.";
                    using (var r = cmd.ExecuteReader())
                    {
                        // Each row sets at most one value, unknown keys are ignored, and a
                        // repeated key keeps its last row; a null value replaces the default with
                        // an empty string.
                        while (r.Read())
                        {
                            string cle = r.GetString(0);
                            string val = r.IsDBNull(1) ? "" : r.GetString(1);
                            if (cle == "Nom") nom = val;
                            if (cle == "Adresse") addr = val;
                            if (cle == "Contact") tel = val;
                            if (cle == "PiedPage1") p1 = val;
                            if (cle == "PiedPage2") p2 = val;
                        }
                    }
                    TxtDepotName.Text = nom;
                    TxtDepotInfo.Text = addr + "\nTel: " + tel;
                    TxtPiedPage1.Text = p1; TxtPiedPage2.Text = p2;
                }
            }
            catch { }
        }

        private void LoadFacture(string dbPath, int factureId)
        {
            try
            {
                using (var conn = new SqliteConnection($"Data Source={dbPath}"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Reference, DateFacture, ClientNom, PousseurNom, Total, ModePaiement, MontantVerse, ResteAPayer FROM Factures WHERE Id = @id";
                        cmd.Parameters.AddWithValue("@id", factureId);
                        using (var r = cmd.ExecuteReader())
                        {
                            // Only the first matching row is read; with no invoice of that Id the
                            // header fields keep their initial text while the line query still
                            // runs.
                            if (r.Read())
                            {
                                TxtRef.Text = "Réf : " + r.GetString(0);
                                TxtDate.Text = "Date : " + r.GetString(1);
                                TxtClient.Text = "Client : " + r.GetString(2);
                                string p = r.IsDBNull(3) ? "Aucun" : r.GetString(3);
                                // A null pousseur or the value Aucun hides this line by leaving it
                                // empty.
                                TxtPousseur.Text = p == "Aucun" ? "" : "Pousseur : " + p;
                                TxtTotal.Text = $"{r.GetDouble(4):N0} FCFA";
                                TxtMode.Text = "Règlement : " + r.GetString(5);
                                TxtVerse.Text = $"{r.GetDouble(6):N0} FCFA";
                                TxtReste.Text = $"{r.GetDouble(7):N0} FCFA";
                            }
                        }
                    }
                    var list = new List<dynamic>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Quantite, NomProduit, TotalLigne FROM FactureDetails WHERE FactureId = @id";
                        cmd.Parameters.AddWithValue("@id", factureId);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Item bindings can reach these anonymous objects only through
                                // these three property names, which hold doubles.
                                list.Add(new { QteStr = r.GetDouble(0), NomArticle = r.GetString(1), TotalStr = r.GetDouble(2) });
                            }
                        }
                    }
                    ListArticles.ItemsSource = list;
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur de chargement du ticket : " + ex.Message); }
        }

        /// <summary>
        /// The window closes only after the user confirms the print dialog; the job name repeats
        /// TxtRef's text, prefix included, as in "Ticket_Réf : " followed by the reference.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e) { var pd = new PrintDialog(); if (pd.ShowDialog() == true) { pd.PrintVisual(PrintArea, "Ticket_" + TxtRef.Text); this.Close(); } }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
