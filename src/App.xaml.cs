using System.Windows;
using IxmeVo.Services;

namespace IxmeVo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Effet de clic sur TOUS les boutons des écrans/fenêtres ouverts.
            EffetClic.ActiverPourTousLesBoutons();
            // Toute fenêtre s'ouvre au milieu de l'écran actif (entreprise et dépôts).
            PositionFenetres.Activer();

            // Vérifie la licence en arrière-plan (non bloquant) si elle n'a pas été
            // confirmée depuis plusieurs jours et que l'ordinateur est en ligne.
            if (LicenceService.VerificationConseillee())
                _ = LicenceService.VerifierEnLigneAsync();
        }
    }
}
