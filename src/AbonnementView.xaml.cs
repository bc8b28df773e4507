/*
 * Shows the licence and subscription screen. AfficherStatut reads the current status from
 * LicenceService and maps its state to a colour, a title, an expiry line, a badge, reminders and
 * an optional server message. Once the control is loaded it may run an online check in the
 * background and then redraw. The verify and activate buttons await the service and then call
 * AfficherStatut again, so the screen always reflects the latest stored status. Other buttons copy
 * the device identifier or open external links. Those links are a prefilled support message and a
 * payment page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using IxmeVo.Services;

namespace IxmeVo
{
    public partial class AbonnementView : UserControl
    {
        /// <summary>
        /// Optional depot name that is added to the support message. When it is blank, the depot
        /// line is left out.
        /// </summary>
        private readonly string _nomDepot;

        public AbonnementView(string dbPath, string nomDepot = "")
        {
            InitializeComponent();
            _nomDepot = nomDepot;

            // The device identifier is shown so the user can copy it or send it with a
            // subscription request.
            TxtIdentifiant.Text = IdentifiantAppareil.Obtenir();
            TxtPrixDepot.Text = LicenceConfig.TarifDepot;
            TxtPrixPro.Text = LicenceConfig.TarifDepotPro;

            // Draws the status already known locally right away, so the screen is filled before
            // any network call finishes.
            AfficherStatut();

            // Vérification automatique quand on ouvre cet écran (si la licence n'est pas
            // déjà en règle pour plusieurs jours) — sans bloquer l'interface.
            Loaded += async (_, _) =>
            {
                // Goes online only when the licence is not authorised or a check is advised, so
                // opening the screen does not query the server every time. The success flag and
                // message are ignored here, and the status is simply redrawn afterwards.
                if (!LicenceService.StatutActuel().Autorise || LicenceService.VerificationConseillee())
                {
                    await LicenceService.VerifierEnLigneAsync();
                    AfficherStatut();
                }
            };
        }

        /// <summary>
        /// Parses a hex colour string into a new brush. ColorConverter throws on a malformed
        /// string, and every caller here passes a literal.
        /// </summary>
        private static SolidColorBrush Couleur(string hex)
            => new((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Rewrites every status element from a fresh status read, so it can be called after any
        /// licence operation.
        /// </summary>
        private void AfficherStatut()
        {
            var s = LicenceService.StatutActuel();

            string couleur;
            // Each state sets the colour and the two main texts. The default branch covers any
            // other state, such as a licence not yet checked online.
            switch (s.Etat)
            {
                case EtatLicence.Essai:
                    couleur = "#F59E0B";
                    TxtStatut.Text = "🎁 Essai gratuit en cours";
                    TxtExpiration.Text = $"Il reste {s.JoursRestants} jour(s) d'essai (jusqu'au {s.DateExpiration:dd/MM/yyyy}).";
                    break;
                case EtatLicence.Active:
                    couleur = "#2ED573";
                    TxtStatut.Text = "✅ Abonnement " + s.NomFormule + " actif";
                    TxtExpiration.Text = $"Valable jusqu'au {s.DateExpiration:dd/MM/yyyy} ({s.JoursRestants} jour(s) restant(s)).";
                    break;
                case EtatLicence.Expiree:
                    couleur = "#FF4C4C";
                    TxtStatut.Text = "⛔ Abonnement terminé";
                    TxtExpiration.Text = $"Terminé depuis le {s.DateExpiration:dd/MM/yyyy}. Activez un nouveau code pour continuer.";
                    break;
                case EtatLicence.Bloquee:
                    couleur = "#FF4C4C";
                    TxtStatut.Text = "⛔ Licence suspendue";
                    TxtExpiration.Text = "Contactez ElnoNix par WhatsApp.";
                    break;
                case EtatLicence.ConnexionRequise:
                    couleur = "#FF4C4C";
                    TxtStatut.Text = "📶 Connexion internet nécessaire";
                    // The offline limit shown to the user comes from LicenceConfig.JoursHorsLigne.
                    TxtExpiration.Text = $"Le logiciel n'a pas pu vérifier la licence depuis {LicenceConfig.JoursHorsLigne} jours. Connectez l'ordinateur puis cliquez sur « Vérifier maintenant ».";
                    break;
                case EtatLicence.HorlogeModifiee:
                    couleur = "#FF4C4C";
                    TxtStatut.Text = "🕒 Date de l'ordinateur incorrecte";
                    TxtExpiration.Text = "Remettez la bonne date et l'heure dans Windows, puis cliquez sur « Vérifier maintenant ».";
                    break;
                default:
                    couleur = "#F59E0B";
                    TxtStatut.Text = "Licence pas encore vérifiée";
                    TxtExpiration.Text = "Connectez l'ordinateur à internet et cliquez sur « Vérifier maintenant » pour démarrer votre essai gratuit.";
                    break;
            }

            BorderStatut.BorderBrush = Couleur(couleur);
            TxtStatut.Foreground = Couleur(couleur);
            // An authorised licence shows ESSAI for a trial or the plan name in capitals.
            // Otherwise the badge shows the status label.
            TxtBadge.Text = s.Autorise
                ? (s.Etat == EtatLicence.Essai ? "ESSAI" : s.NomFormule.ToUpperInvariant())
                : s.Libelle;
            // Couleur du badge suivant la formule valide.
            // Essai → amber · Pro → violet (#654EA3) · Dépôt (ou inconnue) → bleu (#2563EB) · sinon gris.
            BadgeFormule.Background = Couleur(s.Etat == EtatLicence.Essai ? "#F59E0B"
                : (s.EstPro && s.Autorise ? "#654EA3" : (s.Autorise ? "#2563EB" : "#475569")));

            // Reminders are concatenated. For example, an active licence with 2 days left and 5
            // days before the next required connection gets only the renewal warning. The
            // last-check text follows it.
            string detail = "";
            if (s.Autorise)
            {
                if (s.Etat == EtatLicence.Active && s.JoursRestants <= 3)
                    detail = "⚠️ Pensez à renouveler bientôt. ";
                if (s.JoursAvantConnexion <= 3)
                    detail += $"Connectez l'ordinateur à internet dans les {s.JoursAvantConnexion} jour(s). ";
            }
            // DerniereVerification is nullable, and it is converted to local time before
            // formatting.
            if (s.DerniereVerification != null)
                detail += $"Dernière vérification : {s.DerniereVerification.Value.ToLocalTime():dd/MM/yyyy HH:mm}.";
            TxtDetail.Text = detail;

            // The server message is collapsed when it is null or whitespace, so the control takes
            // no space.
            TxtMessageServeur.Text = s.MessageServeur ?? "";
            TxtMessageServeur.Visibility = string.IsNullOrWhiteSpace(s.MessageServeur)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Inline feedback below the activation field, green on success and red on failure.
        /// </summary>
        private void AfficherMessage(string texte, bool ok)
        {
            TxtMessage.Text = texte;
            TxtMessage.Foreground = Couleur(ok ? "#2ED573" : "#FF4C4C");
            TxtMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The button stays disabled while the check is awaited, which prevents a second concurrent
        /// request. On failure the status is redrawn before the warning dialog opens.
        /// </summary>
        private async void BtnVerifier_Click(object sender, RoutedEventArgs e)
        {
            BtnVerifier.IsEnabled = false;
            BtnVerifier.Content = "Vérification…";
            var (ok, message) = await LicenceService.VerifierEnLigneAsync();
            BtnVerifier.Content = "🔄  Vérifier maintenant";
            BtnVerifier.IsEnabled = true;
            AfficherStatut();
            if (!ok)
                MessageBox.Show(message, "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private async void BtnActiver_Click(object sender, RoutedEventArgs e)
        {
            // Dashes and spaces are ignored when counting. For example, "AB-12 3" becomes "AB123",
            // which has 5 characters and is rejected without calling the service.
            string code = (TxtCode.Text ?? "").Trim();
            if (code.Replace("-", "").Replace(" ", "").Length < 6)
            {
                AfficherMessage("Saisissez le code d'activation reçu.", false);
                return;
            }
            BtnActiver.IsEnabled = false;
            BtnActiver.Content = "Activation…";
            var (ok, message) = await LicenceService.ActiverAsync(code);
            BtnActiver.Content = "✓  Activer";
            BtnActiver.IsEnabled = true;
            AfficherMessage(message, ok);
            // The field is cleared only on success, so a mistyped code stays there to be
            // corrected.
            if (ok) TxtCode.Text = "";
            AfficherStatut();
        }

        private void TxtCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter reuses the activation handler. KeyEventArgs derives from RoutedEventArgs, so
            // it can be passed straight through.
            if (e.Key == System.Windows.Input.Key.Enter)
                BtnActiver_Click(sender, e);
        }

        private void BtnCopierId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the clipboard call throws, the empty catch leaves the button label unchanged.
                Clipboard.SetText(TxtIdentifiant.Text);
                if (sender is Button b)
                {
                    b.Content = "✓ Copié";
                    // The timer restores the label after 2 seconds and stops itself, so it fires
                    // once.
                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += (_, _) => { b.Content = "📋 Copier"; t.Stop(); };
                    t.Start();
                }
            }
            catch { }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var s = LicenceService.StatutActuel();
            // The depot line is added only when a depot name was given.
            string depot = string.IsNullOrWhiteSpace(_nomDepot) ? "" : "\nDépôt : " + _nomDepot;
            string msg =
                "Bonjour ElnoNix, je souhaite un abonnement DigitDepot+ (Dépôt / Dépôt Pro)." + depot +
                "\nIdentifiant : " + IdentifiantAppareil.Obtenir() +
                "\nStatut actuel : " + s.Libelle;
            // The message is escaped with Uri.EscapeDataString so that newlines and accented
            // characters survive in the query string.
            OuvrirLien($"https://wa.me/{LicenceConfig.WhatsAppSupport}?text={Uri.EscapeDataString(msg)}");
        }

        private void BtnPayer_Click(object sender, RoutedEventArgs e)
        {
            OuvrirLien("https://zenbetor.example/depot.html");
        }

        /// <summary>
        /// With UseShellExecute the URL goes to the system's default handler. Any failure is shown
        /// as an error dialog instead of propagating.
        /// </summary>
        private static void OuvrirLien(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Impossible d'ouvrir le lien : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
