using System.Linq;
using System.Windows;

namespace IxmeVo.Services;

/// <summary>
/// Centre toutes les fenêtres secondaires de l'application sur la fenêtre à partir de laquelle
/// elles ont été ouvertes. Sans cela, WPF les met par défaut en haut à gauche de l'écran, ce qui
/// est souvent hors de portée du curseur : l'utilisateur croit que le bouton ne fonctionne pas.
///
/// Le code existant ne déclarant pas toujours de Owner, on cale chaque fenêtre au moment de son
/// chargement sur son propriétaire ou, à défaut, sur une fenêtre d'écran encore visible
/// (tableau de bord ou fenêtre principale), sinon au centre de l'écran.
/// </summary>
public static class PositionFenetres
{
    /// <summary>
    /// Registers once for every Window's Loaded event in the application; call at startup before
    /// secondary windows open.
    /// </summary>
    public static void Activer()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is Window fenetre)
                    Placer(fenetre);
            }));
    }

    private static void Placer(Window fenetre)
    {
        // Les deux fenêtres d'écran renseignent déjà elles-mêmes leur position : on ne les touche pas.
        if (fenetre is MainWindow or DashboardWindow)
            return;
        // Maximised or minimised windows keep their own placement.
        if (fenetre.WindowState != WindowState.Normal)
            return;

        var ecran = SystemParameters.WorkArea;

        // Une fenêtre plus grande que l'écran disponible déborderait : on la limite pour qu'elle
        // tienne entièrement à l'écran, avec ses boutons toujours accessibles.
        if (fenetre.ActualHeight > ecran.Height - 20)
            fenetre.Height = ecran.Height - 20;
        if (fenetre.ActualWidth > ecran.Width - 20)
            fenetre.Width = ecran.Width - 20;

        // Width may be NaN when sized to content, so the rendered size is used instead.
        var largeur = double.IsNaN(fenetre.Width) ? fenetre.ActualWidth : Math.Min(fenetre.Width, fenetre.ActualWidth > 0 ? fenetre.ActualWidth : fenetre.Width);
        var hauteur = double.IsNaN(fenetre.Height) ? fenetre.ActualHeight : Math.Min(fenetre.Height, fenetre.ActualHeight > 0 ? fenetre.ActualHeight : fenetre.Height);

        // Without an Owner, falls back to the first visible dashboard or main window.
        var proprietaire = fenetre.Owner
            ?? Application.Current.Windows.Cast<Window>().FirstOrDefault(w =>
                 w != fenetre && w.IsVisible && (w is DashboardWindow || w is MainWindow));

        double centreX, centreY;
        // A maximised or minimised owner has Left/Top that do not describe its visible area, so
        // the work area is used.
        if (proprietaire is not null && proprietaire.WindowState == WindowState.Normal)
        {
            centreX = proprietaire.Left + proprietaire.ActualWidth / 2;
            centreY = proprietaire.Top + proprietaire.ActualHeight / 2;
        }
        else
        {
            centreX = ecran.Left + ecran.Width / 2;
            centreY = ecran.Top + ecran.Height / 2;
        }

        var gauche = centreX - largeur / 2;
        var haut = centreY - hauteur / 2;

        // On ne laisse jamais la fenêtre sortir de l'écran de travail.
        gauche = Math.Max(ecran.Left + 10, Math.Min(gauche, ecran.Right - largeur - 10));
        haut = Math.Max(ecran.Top + 10, Math.Min(haut, ecran.Bottom - hauteur - 10));

        fenetre.WindowStartupLocation = WindowStartupLocation.Manual;
        fenetre.Left = gauche;
        fenetre.Top = haut;
    }
}
