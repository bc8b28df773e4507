// Stand-in for the publisher's licence server, which can't be had here. It listens on a loopback
// address (first argument, default http://127.0.0.1:5080/) and refuses every activation and
// verification with 403: it never sends a token, so the program's licence check stays in force.
// Point the program at it with IXMEVO_SERVEUR_LICENCES=http://127.0.0.1:5080
using System.Net;
using System.Text.Json;

var adresse = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
if (!adresse.EndsWith('/')) adresse += "/";

var ecoute = new HttpListener();
ecoute.Prefixes.Add(adresse);
ecoute.Start();
Console.WriteLine("Serveur de licences (remplaçant) à l'écoute sur " + adresse);

while (true)
{
    var contexte = await ecoute.GetContextAsync();
    var requete = contexte.Request;
    var reponse = contexte.Response;
    var chemin = requete.Url!.AbsolutePath;

    if (requete.HttpMethod == "POST" && (chemin == "/api/licence/activer" || chemin == "/api/licence/verifier"))
    {
        string identifiant = "", code = "";
        try
        {
            using var demande = JsonDocument.Parse(requete.InputStream);
            if (demande.RootElement.TryGetProperty("identifiant", out var i)) identifiant = i.ToString();
            if (demande.RootElement.TryGetProperty("code", out var c)) code = c.ToString();
        }
        catch (JsonException) { /* corps illisible : refusé comme les autres */ }

        var message = $"Licence refusée pour l'appareil {identifiant}"
            + (code == "" ? "" : $" (code {code})") + " : serveur de licences de remplacement.";
        reponse.StatusCode = 403;
        reponse.ContentType = "application/json; charset=utf-8";
        await reponse.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { message }));
    }
    else
    {
        reponse.StatusCode = 404;
    }
    reponse.Close();
}
