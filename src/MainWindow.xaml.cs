/*
 * Opens as the depot picker. It lists the depots saved by DepotManager and opens the selected one
 * in a DashboardWindow, then closes itself. It can also create a new depot database through
 * CreateDepotWindow, add it to the saved list and open it at once. A double-click on the list goes
 * through the same handler as the open button.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace IxmeVo {
    public partial class MainWindow : Window {
        public ObservableCollection<DepotModel> Depots { get; set; }

        public MainWindow() {
            InitializeComponent();
            Depots = new ObservableCollection<DepotModel>(DepotManager.LoadDepots());
            ListDepots.ItemsSource = Depots;
        }

        private void ListDepots_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => BtnOuvrir_Click(sender, e);

        private void BtnOuvrir_Click(object sender, RoutedEventArgs e) {
            if (ListDepots.SelectedItem is not DepotModel depot) {
                MessageBox.Show("Veuillez choisir un dépôt dans la liste.", "Action requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            new DashboardWindow(depot.Chemin, depot.Nom).Show();
            Close();
        }

        private void BtnNouveauDepot_Click(object sender, RoutedEventArgs e) {
            var fenetre = new CreateDepotWindow { Owner = this };
            fenetre.ShowDialog();
            // IsValide is false when the dialog was closed without confirming, and then nothing is
            // created.
            if (!fenetre.IsValide) return;

            // Chaque dépôt a sa propre base, nommée d'après la date et l'heure de sa création.
            string fichier = "Depot_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".db";
            // The file name is unique to the second of creation; an empty string is passed as the
            // logo path here.
            DepotManager.CreateDatabase(fichier, fenetre.DepotNom, fenetre.DepotAdresse, fenetre.DepotContact, "");

            var depot = new DepotModel { Nom = fenetre.DepotNom, Chemin = Path.Combine(DepotManager.AppDataFolder, fichier) };
            Depots.Add(depot);
            // The whole list is rewritten with the new entry, so the depot appears at the next
            // start.
            DepotManager.SaveDepots(Depots.ToList());

            // A new depot opens with the address, contact and ticket messages typed in the dialog,
            // while BtnOuvrir_Click passes only the path and the name.
            new DashboardWindow(depot.Chemin, depot.Nom, fenetre.DepotAdresse, fenetre.DepotContact, fenetre.DepotMsg1, fenetre.DepotMsg2).Show();
            Close();
        }
    }
}
