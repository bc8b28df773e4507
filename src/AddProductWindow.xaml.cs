using System;
using System.IO;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Windows.Media.Imaging; // Nécessaire pour charger l'aperçu de l'image

namespace IxmeVo
{
    public partial class AddProductWindow : Window
    {
        private string _dbPath;
        private string _selectedImagePath = "";

        public AddProductWindow(string dbPath)
        {
            InitializeComponent();
            _dbPath = dbPath;
            TxtNom.Focus();
            
            // On va chercher les dernières saisies dans la BDD pour les proposer en suggestion
            LoadEmballageHistory();
        }

        /// <summary>
        /// Fills both editable combo boxes with values already used in Produits, so packaging names
        /// stay consistent between products.
        /// </summary>
        private void LoadEmballageHistory()
        {
            var listTypes = new System.Collections.Generic.List<string>();
            var listQtes = new System.Collections.Generic.List<string>();

            using (var conn = new SqliteConnection("Data Source=" + _dbPath))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT TypeEmballage FROM Produits WHERE TypeEmballage IS NOT NULL AND TypeEmballage != ''";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) listTypes.Add(r.GetString(0));
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Zero and null quantities are left out so no meaningless suggestion appears.
                    cmd.CommandText = "SELECT DISTINCT QuantiteEmballage FROM Produits WHERE QuantiteEmballage IS NOT NULL AND QuantiteEmballage > 0";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) listQtes.Add(r.GetInt32(0).ToString());
                    }
                }
            }

            CmbTypeEmballage.ItemsSource = listTypes;
            CmbQuantiteEmballage.ItemsSource = listQtes;
        }

        private void BtnBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            // Ouvre l'explorateur de fichiers pour sélectionner une image
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Fichiers Images|*.png;*.jpg;*.jpeg"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                _selectedImagePath = openFileDialog.FileName;
                TxtImagePath.Text = openFileDialog.SafeFileName;
                TxtImagePath.Foreground = System.Windows.Media.Brushes.White; // Change le gris en blanc

                // Afficher l'aperçu de l'image à droite
                try
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(_selectedImagePath);
                    // OnLoad reads the whole file at once and releases it, so the source image is
                    // not kept locked while the window is open.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    ImgPreview.Source = bmp;
                }
                catch 
                { 
                    MessageBox.Show("Impossible de charger l'aperçu de cette image.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Parsing uses the current culture, so the decimal separator must match Windows
            // settings; a price like "1.5" may fail on a French system.
            if (string.IsNullOrWhiteSpace(TxtNom.Text) || !double.TryParse(TxtPrix.Text, out double prix) || !double.TryParse(TxtPrixAchat.Text, out double prixAchat) || !int.TryParse(TxtStock.Text, out int stock))
            {
                MessageBox.Show("Veuillez remplir correctement le nom, le prix de vente, le prix d'achat et le stock initial (nombres uniquement).", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing or invalid alert threshold silently becomes 0; the same applies to the
            // packaging quantity below.
            int.TryParse(TxtStockAlerte.Text, out int stockAlerte);
            
            // GESTION DES IMAGES : Copie automatique dans un dossier propre !
            string savedImagePath = "";
            // The image is copied into an Images folder next to the database so the product keeps
            // its picture if the original file is moved or deleted.
            if (!string.IsNullOrEmpty(_selectedImagePath) && File.Exists(_selectedImagePath))
            {
                // On prend le dossier où se trouve la base de données
                string rootFolderPath = Path.GetDirectoryName(_dbPath) ?? ""; 
                string imagesDirPath = Path.Combine(rootFolderPath, "Images");
                
                // On crée le dossier Images à côté de la base de données
                Directory.CreateDirectory(imagesDirPath);
                
                // On génère un nom de fichier unique (exemple : 7a8b9-f10-45.png)
                string extension = Path.GetExtension(_selectedImagePath);
                // A GUID name avoids clashes when two chosen files share the same name.
                string newFileName = Guid.NewGuid().ToString() + extension;
                
                // On construit le chemin de destination propre
                savedImagePath = Path.Combine(imagesDirPath, newFileName);
                
                // On copie l'image sélectionnée par l'utilisateur vers son nouveau ranger local !
                File.Copy(_selectedImagePath, savedImagePath, true);
            }

            int.TryParse(CmbQuantiteEmballage.Text, out int qteEmb);
            
            // The reference has one-second resolution, so two products saved within the same
            // second receive the same value.
            string reference = "PRD-" + DateTime.Now.ToString("yyyyMMddHHmmss"); 
            // Dates are stored as display text in dd/MM/yyyy form, not as a sortable value.
            string dateCreation = DateTime.Now.ToString("dd/MM/yyyy à HH:mm");

            using (var conn = new SqliteConnection("Data Source=" + _dbPath))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Ajout de la date de création et du stock initial
                    cmd.CommandText = @"
                        INSERT INTO Produits (Reference, Nom, Prix, Quantite, TypeEmballage, QuantiteEmballage, ImagePath, StockAlerte, DateCreation, StockInitial, PrixAchat) 
                        VALUES (@ref, @nom, @prix, @qte, @typeEmb, @qteEmb, @img, @alerte, @dateCrea, @stockInit, @prixAchat)";
                    
                    cmd.Parameters.AddWithValue("@ref", reference);
                    cmd.Parameters.AddWithValue("@nom", TxtNom.Text.Trim());
                    cmd.Parameters.AddWithValue("@prix", prix);
                    cmd.Parameters.AddWithValue("@qte", stock);
                    cmd.Parameters.AddWithValue("@typeEmb", CmbTypeEmballage.Text.Trim());
                    cmd.Parameters.AddWithValue("@qteEmb", qteEmb);
                    cmd.Parameters.AddWithValue("@img", savedImagePath); // Va enregistrer le nouveau chemin persistant !
                    cmd.Parameters.AddWithValue("@alerte", stockAlerte);
                    cmd.Parameters.AddWithValue("@dateCrea", dateCreation); // On enregistre la date exacte !
                    
                    // Le stock initial est le même que le stock du moment de l'ajout !
                    cmd.Parameters.AddWithValue("@stockInit", stock);
                    cmd.Parameters.AddWithValue("@prixAchat", prixAchat);

                    cmd.ExecuteNonQuery();
                }
            }

            // Setting DialogResult closes the window and reports success to the caller of
            // ShowDialog.
            this.DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;
    }
}
