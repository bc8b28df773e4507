/*
 * Collects a depot's details in a dialog. The caller reads the trimmed Depot properties after it
 * closes. IsValide stays false unless Valider passes the name check.
 */
using System.Windows;
using IxmeVo.Services;

namespace IxmeVo {
    public partial class CreateDepotWindow : Window {
        public bool IsValide { get; private set; }

        public string DepotNom => TxtNom.Text.Trim();
        public string DepotAdresse => TxtAdresse.Text.Trim();
        public string DepotContact => TxtContact.Text.Trim();
        public string DepotMsg1 => TxtMsg1.Text.Trim();
        public string DepotMsg2 => TxtMsg2.Text.Trim();

        public CreateDepotWindow() {
            InitializeComponent();
        }

        private void BtnValider_Click(object sender, RoutedEventArgs e) {
            // The trimmed text is tested, so a name made only of spaces is refused and the dialog
            // stays open.
            if (string.IsNullOrEmpty(DepotNom)) {
                MessageBox.Show("Le nom du dépôt est obligatoire.", "Information requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsValide = true;
            Close();
        }

        private void BtnAnnuler_Click(object sender, RoutedEventArgs e) {
            IsValide = false;
            Close();
        }
    }
}
