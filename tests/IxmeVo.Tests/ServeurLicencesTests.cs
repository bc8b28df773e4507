/*
 * Starts the ServeurLicences program as a child process on a free loopback port and points
 * LicenceService at it through IXMEVO_SERVEUR_LICENCES. Activation and online verification must
 * both fail with the server's refusal message. Afterwards the licence must still be NonActivee.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IxmeVo.Services;
using Xunit;

namespace IxmeVo.Tests;

public class ServeurLicencesTests
{
    [Fact]
    public async Task TheStandInRefusesActivationAndVerificationAndNothingIsStored()
    {
        // Port 0 makes the operating system choose a free port; the listener is stopped at once so
        // the child process can bind that port.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        string adresse = $"http://127.0.0.1:{port}";

        // The address is given a trailing slash because HttpListener prefixes must end with one.
        var serveur = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ServeurLicences.dll")}\" {adresse}/")
        { RedirectStandardOutput = true })!;
        try
        {
            // Ready once its first line is out: the listener is started before it is written.
            Assert.StartsWith("Serveur de licences", await serveur.StandardOutput.ReadLineAsync());
            Environment.SetEnvironmentVariable("IXMEVO_SERVEUR_LICENCES", adresse);
            StockageLocal.EcrireTexte("Licence_Jeton", "");

            var (ok, message) = await LicenceService.ActiverAsync("ABCD-EFGH-1234");
            Assert.False(ok);
            // The refusal message repeats the code and the device id sent in the request, so both
            // must appear in it.
            Assert.Contains("(code ABCD-EFGH-1234)", message);
            Assert.Contains(IdentifiantAppareil.Obtenir(), message);

            (ok, message) = await LicenceService.VerifierEnLigneAsync();
            Assert.False(ok);
            Assert.StartsWith("Licence refusée pour l'appareil " + IdentifiantAppareil.Obtenir(), message);

            Assert.Equal(EtatLicence.NonActivee, LicenceService.StatutActuel().Etat);
            Assert.True(LicenceService.VerificationConseillee());
        }
        finally
        {
            // The variable is cleared and the process killed even when an assertion fails, so
            // later tests do not reach this server.
            Environment.SetEnvironmentVariable("IXMEVO_SERVEUR_LICENCES", null);
            serveur.Kill();
        }
    }
}
