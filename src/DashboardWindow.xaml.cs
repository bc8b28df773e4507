/*
 * Shows the main window for one depot database and swaps page views into a central content area.
 * Navigation is gated on the licence status from LicenceService. AppliquerLicence turns a status
 * into the badge, a warning banner, the Pro lock icons and enabled menus, and it switches the page
 * when the state changes between blocked and allowed. It runs at construction, on each
 * StatutChange event and after each 30-minute timer tick. Click handlers call ModuleAutorise
 * before building a view, so an expired licence or a refused Pro module opens no page.
 */
using System;
using IxmeVo.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace IxmeVo {
    public partial class DashboardWindow : Window {
        private readonly string _dbPath;
        private readonly string _depotName;
        /// <summary>
        /// Re-evaluates the licence every 30 minutes while the window is open. The Closed handler
        /// stops it.
        /// </summary>
        private readonly DispatcherTimer _minuterieLicence = new() { Interval = TimeSpan.FromMinutes(30) };
        // Mémorise si l'accès a déjà été bloqué, pour n'afficher qu'une seule
        // invite de réouverture lorsque la licence repasse en actif.
        private bool _estBloque;

        /// <summary>
        /// The address, contact and message arguments are only stored when the database has no
        /// Parametres row yet. depotName is also shown in the header and passed to the subscription
        /// view.
        /// </summary>
        public DashboardWindow(string dbPath, string depotName = "Mon Dépôt", string adresse = "", string contact = "", string msg1 = "", string msg2 = "") {
            InitializeComponent();

            this.WindowState = WindowState.Maximized;

            // Binds the maximum size to the primary screen's maximized dimensions, so maximizing
            // keeps the window within that area.
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;

            _dbPath = dbPath;
            _depotName = depotName;

            TxtDepotName.Text = _depotName;
            InitialiserParametresDepot(depotName, adresse, contact, msg1, msg2);

            // Licence : formule du dépôt + blocage des accès expirés.
            AppliquerLicence(premierAffichage: true);
            // StatutChange is static and outlives this window, so the Closed handler below
            // unsubscribes; otherwise a closed dashboard would stay referenced and keep reacting.
            LicenceService.StatutChange += SurStatutChange;
            // Each tick runs an online check only when one is advised, then always reapplies the
            // status, so day counts refresh even without a check.
            _minuterieLicence.Tick += async (_, _) => { if (LicenceService.VerificationConseillee()) await LicenceService.VerifierEnLigneAsync(); AppliquerLicence(); };
            _minuterieLicence.Start();
            Closed += (_, _) => { LicenceService.StatutChange -= SurStatutChange; _minuterieLicence.Stop(); };
            // Runs at most one advised check right after display. This handler does not reapply
            // the licence itself; a change reaches the window only through StatutChange.
            Loaded += async (_, _) => { if (LicenceService.VerificationConseillee()) await LicenceService.VerifierEnLigneAsync(); };
        }
        
/// <summary>
/// Queues the update on the window's dispatcher, so controls are only touched from the UI thread
/// whichever thread raises StatutChange.
/// </summary>
private void SurStatutChange() =>
    Dispatcher.BeginInvoke(new Action(() => AppliquerLicence()));

/// <summary>
/// Builds a new brush from a color string on each call.
/// </summary>
private static System.Windows.Media.SolidColorBrush Couleur(string hex) =>
    new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

/// <summary>
/// _estBloque starts false, so premierAffichage forces a page choice on the first call. Example:
/// when the status goes from allowed to expired, bloque is true and _estBloque is false, so the
/// subscription page opens once. Further calls while expired only disable menus. When the licence
/// is allowed again, _estBloque is true, so the home view is restored once.
/// </summary>
private void AppliquerLicence(bool premierAffichage = false) {
    var s = LicenceService.StatutActuel();

    // Badge de la formule
    TxtBadgeFormule.Text = s.Etat == EtatLicence.Essai ? "ESSAI GRATUIT"
                          : s.Autorise ? (s.EstPro ? "DÉPÔT PRO" : "DÉPÔT")
                          : s.Libelle;
    // The trial state is tested before Autorise, both here and in the badge text, so a trial
    // always gets its own label and color.
    BadgeFormule.Background = Couleur(s.Etat == EtatLicence.Essai ? "#F59E0B"
                          : !s.Autorise ? "#B91C1C"
                          : s.EstPro ? "#654EA3" : "#2563EB");

    // Bandeau d'avertissement : jours restants ou prise de contact imminente
    var alerte = "";
    // Example: a trial with 5 days left shows the trial line, while an active subscription shows
    // its line only at 3 days or fewer.
    if (s.Etat == EtatLicence.Essai) alerte = $"{s.JoursRestants} jour(s) d'essai restant(s)";
    else if (s.Etat == EtatLicence.Active && s.JoursRestants <= 3) alerte = $"Abonnement : {s.JoursRestants} jour(s) restant(s)";
    // The connection reminder is appended on a new line, so it can appear together with a
    // days-left line.
    if (s.Autorise && s.JoursAvantConnexion <= 3)
        alerte += (alerte == "" ? "" : "\n") + $"Connectez-vous à internet sous {s.JoursAvantConnexion} jour(s)";
    TxtAlerteLicence.Text = alerte;
    TxtAlerteLicence.Visibility = alerte == "" ? Visibility.Collapsed : Visibility.Visible;

    // Modules Pro marqués dans le menu
    BtnNavFinance.Content = (s.EstPro ? "💼 " : "🔒 ") + "Suivi Financier";
    BtnNavCreditFournisseur.Content = (s.EstPro ? "💳 " : "🔒 ") + "Crédits Fournisseurs";
    BtnNavHistoriqueAchats.Content = (s.EstPro ? "📜 " : "🔒 ") + "Historique des Achats";

    // Licence expirée : on désactive les accès métier et on affiche une
    // seule fois la page d'abonnement dans la zone centrale. Quand la
    // licence redevient active, on revient une seule fois au tableau de
    // bord — jamais en boucle.
    bool bloque = !s.Autorise;
    ActiverMenus(!bloque);
    if (bloque && (!_estBloque || premierAffichage)) {
        OuvrirAbonnement();
    } else if (!bloque && (_estBloque || premierAffichage)) {
        TxtPageTitle.Text = "Tableau de bord";
        MainContentArea.Content = new HomeView(_dbPath);
        MarquerPageActive(BtnNavDashboard);
    }
    // Stores the state so the next call can detect a transition rather than reopening a page each
    // time.
    _estBloque = bloque;
}

private void ActiverMenus(bool actif) {
    BtnNavDashboard.IsEnabled = actif;
    BtnNavStock.IsEnabled = actif;
    BtnNavHistoriqueAchats.IsEnabled = actif;
    BtnNavCasiers.IsEnabled = actif;
    BtnNavSales.IsEnabled = actif;
    BtnNavPOS.IsEnabled = actif;
    BtnNavFinance.IsEnabled = actif;
    BtnNavTiers.IsEnabled = actif;
    BtnNavCreditFournisseur.IsEnabled = actif;
    BtnNavSettings.IsEnabled = actif;
}

/// <summary>
/// Contrôle d'accès à un module : blocage total si la licence a expiré,
/// restriction quand le module est réservé à la formule Dépôt Pro.
/// </summary>
private bool ModuleAutorise(bool reservePro, string nomModule) {
    // On an expired licence it reapplies the status instead of only refusing, so the menus are
    // disabled and the page switch logic runs.
    var s = LicenceService.StatutActuel();
    if (!s.Autorise) {
        AppliquerLicence();
        return false;
    }
    if (reservePro && !s.EstPro) {
        var rep = MessageBox.Show(
            $"« {nomModule} » fait partie de la formule Dépôt Pro (15 000 FCFA / mois).\n\nVoulez-vous voir les formules ?",
            "Formule Dépôt Pro", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // Whatever the answer, the caller gets false and opens nothing; Yes only shows the
        // subscription page.
        if (rep == MessageBoxResult.Yes) OuvrirAbonnement();
        return false;
    }
    return true;
}

/// <summary>
/// Stays reachable while blocked, because ActiverMenus never disables BtnNavLicence and the badge
/// click also calls this.
/// </summary>
private void OuvrirAbonnement() {
    TxtPageTitle.Text = "Licence & Abonnement";
    MainContentArea.Content = new AbonnementView(_dbPath, _depotName);
    MarquerPageActive(BtnNavLicence);
}

/// <summary>
/// Sets Tag to "Actif" on the matching one of the eleven buttons and clears it on the rest.
/// </summary>
private void MarquerPageActive(Button actif) {
    foreach (var b in new[] { BtnNavDashboard, BtnNavStock, BtnNavHistoriqueAchats, BtnNavCasiers, BtnNavSales, BtnNavPOS,
                              BtnNavFinance, BtnNavTiers, BtnNavCreditFournisseur, BtnNavSettings, BtnNavLicence })
        b.Tag = ReferenceEquals(b, actif) ? "Actif" : null;
}

private void BadgeFormule_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => OuvrirAbonnement();

        /// <summary>
        /// Creates Parametres if it is missing and inserts the given values only when it is empty,
        /// so reopening a depot never duplicates or overwrites its settings row.
        /// </summary>
        private void InitialiserParametresDepot(string nom, string adresse, string contact, string msg1, string msg2) {
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_dbPath}");
            connection.Open();

            using var cmd = connection.CreateCommand();

            cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Parametres (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            NomDepot TEXT,
                            Adresse TEXT,
                            Contact TEXT,
                            MessageTicket1 TEXT,
                            MessageTicket2 TEXT
                        );
                    ";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "SELECT COUNT(*) FROM Parametres";

            long count = (long)cmd.ExecuteScalar();

            if (count == 0) {
                cmd.CommandText = @"
                            INSERT INTO Parametres (NomDepot, Adresse, Contact, MessageTicket1, MessageTicket2) 
                            VALUES (@nom, @adresse, @contact, @msg1, @msg2)";

                // The command had no parameters for the DDL and the count, so only these five are
                // bound to the insert.
                cmd.Parameters.AddWithValue("@nom", nom);

                cmd.Parameters.AddWithValue("@adresse", adresse);

                cmd.Parameters.AddWithValue("@contact", contact);

                cmd.Parameters.AddWithValue("@msg1", msg1);

                cmd.Parameters.AddWithValue("@msg2", msg2);

                cmd.ExecuteNonQuery();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // DragMove requires the left button to be down, hence the check.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) {
            this.WindowState = WindowState.Minimized;
        }

        // --- LOGIQUE PLEIN ÉCRAN STRICT ---
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) {
            if (this.WindowState == WindowState.Normal) {
                // On est en mode fenêtre -> On passe en FORCE en plein écran
                this.WindowState = WindowState.Maximized;
            }
            else {
                // Sinon -> On repasse en mode fenêtre
                this.WindowState = WindowState.Normal;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            // Ends the whole application, not only this window.
            Application.Current.Shutdown();
        }

        private void BtnReturn_Click(object sender, RoutedEventArgs e) {
            // Showing MainWindow before closing this one keeps a window open, which matters under
            // WPF's default OnLastWindowClose shutdown mode.
            new MainWindow().Show();
            this.Close();
        }

        private void BtnNavHistoriqueAchats_Click(object sender, RoutedEventArgs e) {
            if (!ModuleAutorise(true, "Historique des achats")) return;
            // Opens as a modal dialog owned by the dashboard, so the central area and the active
            // marker stay unchanged.
            new HistoriqueAchatsWindow(_dbPath) { Owner = this }.ShowDialog();
        }

        private void BtnNavLicence_Click(object sender, RoutedEventArgs e) => OuvrirAbonnement();

        private void Nav_Click(object sender, RoutedEventArgs e) {
            // Les modules réservés au Dépôt Pro restent visibles mais sont
            // bloqués (avec proposition de mise à niveau) hors formule Pro.
            if (sender == BtnNavFinance && !ModuleAutorise(true, "Suivi financier")) return;
            // The Pro checks cover only these two buttons. The general check below then runs for
            // every button and blocks all pages while the licence is not allowed.
            if (sender == BtnNavCreditFournisseur && !ModuleAutorise(true, "Crédits et consignes fournisseurs")) return;
            // Licence expirée : plus aucun accès aux pages métier.
            if (!ModuleAutorise(false, "")) return;
            // Each click marks the button and builds a new view from _dbPath, replacing the
            // previous content.
            if (sender is Button btn) {
                MarquerPageActive(btn);
                if (btn == BtnNavDashboard) { TxtPageTitle.Text = "Tableau de bord"; MainContentArea.Content = new HomeView(_dbPath); }
                else if (btn == BtnNavStock) { TxtPageTitle.Text = "Gestion des Stocks"; MainContentArea.Content = new StockView(_dbPath); }

                // CASIERS
                else if (btn == BtnNavCasiers) { TxtPageTitle.Text = "Emballages & Casiers"; MainContentArea.Content = new CasiersView(_dbPath); }

                else if (btn == BtnNavSales) { TxtPageTitle.Text = "Ventes & Factures"; MainContentArea.Content = new SalesView(_dbPath); }
                else if (btn == BtnNavPOS) { TxtPageTitle.Text = "Caisse (POS)"; MainContentArea.Content = new PosView(_dbPath); }
                else if (btn == BtnNavFinance) { TxtPageTitle.Text = "Suivi Financier"; MainContentArea.Content = new FinanceView(_dbPath); }
                else if (btn == BtnNavTiers) { TxtPageTitle.Text = "Clients & Fournisseurs"; MainContentArea.Content = new TiersView(_dbPath); }
                else if (btn == BtnNavCreditFournisseur) { TxtPageTitle.Text = "Crédits & Consignes Fournisseurs"; MainContentArea.Content = new FournisseursView(_dbPath); }
                else if (btn == BtnNavSettings) { TxtPageTitle.Text = "Paramètres"; MainContentArea.Content = new SettingsView(_dbPath); }
            }
        }
    }
}
