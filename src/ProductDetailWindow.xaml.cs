/*
 * Fills a read-only product window from the ProduitModel given to the constructor, turning stock
 * and price values into display text and showing the product picture when its file is present; the
 * close button is its only action.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;

namespace IxmeVo
{
    public partial class ProductDetailWindow : Window
    {
        public ProductDetailWindow(ProduitModel produit)
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the named text blocks and image control
            // only exist once the XAML is loaded.
            LoadProductDetails(produit);
        }

        private void LoadProductDetails(ProduitModel produit)
        {
            TxtNom.Text = produit.Nom;
            TxtDate.Text = produit.DateCreation;
            TxtEmballage.Text = produit.EmballageComplet;
            TxtStockInitial.Text = produit.StockInitial.ToString();
            TxtAlerte.Text = produit.StockAlerte.ToString();
            // The N0 format rounds to whole units and adds the current culture's group separators,
            // so 15000.4 shows as "15 000 FCFA" or "15,000 FCFA".
            TxtPrixVente.Text = $"{produit.Prix:N0} FCFA";
            TxtPrixAchat.Text = $"{produit.PrixAchat:N0} FCFA";

            // An empty or missing path skips loading, so the image keeps whatever the XAML gives
            // it.
            if (!string.IsNullOrEmpty(produit.ImagePath) && File.Exists(produit.ImagePath))
            {
                try 
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(produit.ImagePath);
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    ImgProduct.Source = bmp;
                }
                catch 
                {
                    // Silencieux si l'image est defectueuse
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
