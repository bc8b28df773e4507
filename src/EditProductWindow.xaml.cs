/*
 * Shows a WPF dialog that creates or edits one row of the Produits table in a SQLite database. The
 * constructor stores the database path and the product id, where 0 means a new product. It
 * pre-fills the fields when a product is passed, loads packaging suggestions from existing rows,
 * then adds two columns if they are missing. Saving parses the inputs with French culture and
 * copies any newly picked image into an Images folder next to the database. It then runs an INSERT
 * or an UPDATE by id and sets DialogResult.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace IxmeVo
{
    public partial class EditProductWindow : Window
    {
        /// <summary>
        /// Database file path, used in every connection string and as the parent folder of the
        /// Images directory.
        /// </summary>
        private string _dbPath;
        private int _produitId; // ID = 0 for New product
        /// <summary>
        /// Image path already stored for the product; it is written back unchanged on save unless a
        /// new image was picked.
        /// </summary>
        private string _currentImagePath = "";
        /// <summary>
        /// Empty until the user picks a file; a non-empty, existing path makes save copy the file.
        /// </summary>
        private string _newSelectedImagePath = "";

        /// <summary>
        /// A null produit puts the window in creation mode (_produitId 0), which later selects
        /// INSERT instead of UPDATE.
        /// </summary>
        public EditProductWindow(string dbPath, ProduitModel produit)
        {
            InitializeComponent();
            _dbPath = dbPath;

            if (produit != null)
            {
                _produitId = produit.Id;
                _currentImagePath = produit.ImagePath ?? "";
                PreFillData(produit);
            }
            else
            {
                _produitId = 0;
                _currentImagePath = "";
            }

            // The history is read before the columns are ensured, so on a first open the
            // QuantiteEmballage query relies on its own catch.
            LoadEmballageHistory();
            AssureTableColumnsExist();
        }

        /// <summary>
        /// Each ALTER throws when its column already exists and the error is discarded, so this can
        /// run on every open. The two separate try blocks let StockAlerte still be added when
        /// QuantiteEmballage already exists.
        /// </summary>
        private void AssureTableColumnsExist()
        {
            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = "ALTER TABLE Produits ADD COLUMN QuantiteEmballage INTEGER DEFAULT 0;";
                        cmd.ExecuteNonQuery();
                    }
                    catch { }

                    try
                    {
                        cmd.CommandText = "ALTER TABLE Produits ADD COLUMN StockAlerte REAL DEFAULT 0;";
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Fills the two combo boxes with distinct non-empty packaging types and distinct positive
        /// packaging quantities, the latter shown as strings.
        /// </summary>
        private void LoadEmballageHistory()
        {
            var types = new List<string>();
            var qtes = new List<string>();

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT TypeEmballage FROM Produits WHERE TypeEmballage IS NOT NULL AND TypeEmballage != ''";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) types.Add(reader.GetString(0));
                    }
                }
                using (var cmd = conn.CreateCommand())
                {
                    // This query has its own catch, so if it fails the quantity list stays empty
                    // while the type suggestions are still shown.
                    try
                    {
                        cmd.CommandText = "SELECT DISTINCT QuantiteEmballage FROM Produits WHERE QuantiteEmballage IS NOT NULL AND QuantiteEmballage > 0";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read()) qtes.Add(reader.GetInt32(0).ToString());
                        }
                    }
                    catch { }
                }
            }

            CmbTypeEmballage.ItemsSource = types;
            CmbQuantiteEmballage.ItemsSource = qtes;
        }

        private void PreFillData(ProduitModel produit)
        {
            TxtNom.Text = produit.Nom;
            // Numbers are shown with a dot decimal, for example 12.5 as "12.5"; save turns the dot
            // back into a comma before parsing with fr-FR, so the value round-trips.
            TxtPrix.Text = produit.Prix.ToString(CultureInfo.InvariantCulture);
            TxtPrixAchat.Text = produit.PrixAchat.ToString(CultureInfo.InvariantCulture);
            TxtStock.Text = produit.Quantite.ToString(CultureInfo.InvariantCulture);
            TxtStockAlerte.Text = produit.StockAlerte.ToString(CultureInfo.InvariantCulture);
            
            CmbTypeEmballage.Text = produit.TypeEmballage;
            // A packaging quantity of 0 is shown as blank rather than "0".
            CmbQuantiteEmballage.Text = produit.QuantiteEmballage > 0 ? produit.QuantiteEmballage.ToString() : "";

            // The preview is shown only when the stored file still exists. OnLoad reads the whole
            // image at EndInit so the file is not kept open, and any load error just leaves the
            // preview empty.
            if (!string.IsNullOrEmpty(produit.ImagePath) && File.Exists(produit.ImagePath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(produit.ImagePath);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    ImgPreview.Source = bitmap;
                }
                catch { }
            }
        }

        private void BtnBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Fichiers Images|*.png;*.jpg;*.jpeg"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The full path is kept for the copy on save, while the text box shows only the
                // file name.
                _newSelectedImagePath = openFileDialog.FileName;
                TxtImagePath.Text = openFileDialog.SafeFileName;
                TxtImagePath.Foreground = System.Windows.Media.Brushes.White;
                
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(_newSelectedImagePath);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    ImgPreview.Source = bitmap;
                }
                catch
                {
                    MessageBox.Show("Impossible de charger l'aperçu de cette image.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The dot is swapped for a comma so that "12.5" becomes "12,5", which parses as 12.5
            // under fr-FR.
            string text_prix = TxtPrix.Text.Replace('.', ',').Trim();
            string text_prix_achat = TxtPrixAchat.Text.Replace('.', ',').Trim();
            string text_stock = TxtStock.Text.Replace('.', ',').Trim();
            string text_alerte = TxtStockAlerte.Text.Replace('.', ',').Trim();

            // Name, sale price, purchase price and stock are required; stock is parsed as a
            // double, so fractional quantities are accepted.
            if (string.IsNullOrWhiteSpace(TxtNom.Text) || 
                !double.TryParse(text_prix, NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out double prix) || 
                !double.TryParse(text_prix_achat, NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out double prixAchat) || 
                !double.TryParse(text_stock, NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out double stock))
            {
                MessageBox.Show("Veuillez remplir correctement le nom, les prix et le stock (nombres décimaux acceptés).", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Alert level and packaging quantity are optional; a failed parse leaves them 0, and
            // blank packaging quantity therefore saves as 0.
            double.TryParse(text_alerte, NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out double stockAlerte);
            int.TryParse(CmbQuantiteEmballage.Text, out int qteEmballage);

            // Gérer l'image
            string imageToDbPath = _currentImagePath;
            // The new image is copied under a fresh GUID name with its original extension, so two
            // picks of the same file name do not overwrite each other. When the database path has
            // no directory part, this yields a relative Images folder.
            if (!string.IsNullOrEmpty(_newSelectedImagePath) && File.Exists(_newSelectedImagePath))
            {
                string imagesDir = Path.Combine(Path.GetDirectoryName(_dbPath) ?? "", "Images");
                Directory.CreateDirectory(imagesDir);
                
                string ext = Path.GetExtension(_newSelectedImagePath);
                string newFileName = Guid.NewGuid().ToString() + ext;
                string destPath = Path.Combine(imagesDir, newFileName);
                
                File.Copy(_newSelectedImagePath, destPath, true);
                // The database then points at the copy; the previously stored image file is left
                // on disk.
                imageToDbPath = destPath;
            }

            using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Id 0 means the product has no row yet.
                    if (_produitId == 0) // Création
                    {
                        cmd.CommandText = @"
                            INSERT INTO Produits (Nom, Prix, PrixAchat, Quantite, TypeEmballage, QuantiteEmballage, ImagePath, StockAlerte) 
                            VALUES (@nom, @prix, @prixAchat, @qte, @typeEmb, @qteEmb, @img, @alerte)";
                    }
                    else // Modification
                    {
                        cmd.CommandText = @"
                            UPDATE Produits 
                            SET Nom = @nom, Prix = @prix, PrixAchat = @prixAchat, Quantite = @qte, 
                                TypeEmballage = @typeEmb, QuantiteEmballage = @qteEmb, 
                                ImagePath = @img, StockAlerte = @alerte 
                            WHERE Id = @id";
                        // @id is bound only for UPDATE, because the INSERT text has no @id
                        // placeholder.
                        cmd.Parameters.AddWithValue("@id", _produitId);
                    }

                    cmd.Parameters.AddWithValue("@nom", TxtNom.Text.Trim());
                    cmd.Parameters.AddWithValue("@prix", prix);
                    cmd.Parameters.AddWithValue("@prixAchat", prixAchat);
                    cmd.Parameters.AddWithValue("@qte", stock);
                    cmd.Parameters.AddWithValue("@typeEmb", CmbTypeEmballage.Text.Trim());
                    cmd.Parameters.AddWithValue("@qteEmb", qteEmballage);
                    cmd.Parameters.AddWithValue("@img", imageToDbPath ?? "");
                    cmd.Parameters.AddWithValue("@alerte", stockAlerte);

                    cmd.ExecuteNonQuery();
                }
            }

            MessageBox.Show("Produit enregistré avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the dialog and makes the caller's ShowDialog return
            // true.
            this.DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return false; nothing is written to the database and no image is
            // copied.
            this.DialogResult = false;
        }
    }
}
