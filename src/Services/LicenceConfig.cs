namespace IxmeVo.Services;

/// <summary>
/// Configuration de la licence côté application DigitDepot.
///
/// Les liens de paiement reprennent ceux du site de l'éditeur pour rester cohérents.
/// En remplaçant WhatsAppSupport par votre numéro, les boutons ouvriront une conversation
/// directement avec vous : c'est le plus simple pour valider les premiers paiements.
/// </summary>
public static class LicenceConfig
{
    /// <summary>
    /// Base address; request paths such as "/api/licence/verifier" are appended directly, so no
    /// trailing slash. The environment variable IXMEVO_SERVEUR_LICENCES, read at each call, points
    /// it at another server, such as the stand-in in stubs/ServeurLicences.
    /// </summary>
    public static string ServeurUrl => Environment.GetEnvironmentVariable("IXMEVO_SERVEUR_LICENCES") ?? "https://licences.editeur-depot.example";

    /// <summary>Clé publique du serveur de licences — doit correspondre à celle du fichier appsettings du serveur.</summary>
    public const string ClePublique = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2I4Hl3Bs5p623+6UP/4RlDkD/9oEA7kIh2lga5RoIi7N98z+rYJj6eGaCLXAeSphZJ0AzFWDkwY34J0ioppolg==";

    /// <summary>
    /// Sent as "produit" with every licence request.
    /// </summary>
    public const string NomApplication = "IxmeVo";

    /// <summary>Délai de grâce en cas de panne internet.</summary>
    public const int JoursHorsLigne = 7;

    /// <summary>À partir de combien de jours avant l'expiration affiche-t-on un rappel.</summary>
    public const int JoursAlerte = 3;

    /// <summary>Fréquence maxi de vérification automatique en ligne au démarrage.</summary>
    public const int HeuresEntreVerifications = 6;

    public const string TarifDepot = "10 000 FCFA / mois";
    public const string TarifDepotPro = "15 000 FCFA / mois";
    public const string TexteTarif = "Dépôt : 10 000 FCFA / mois  ·  Dépôt Pro : 15 000 FCFA / mois";
    public const string LienPaiement = "https://editeur-depot.example/depot.html";

    /// <summary>Numéro WhatsApp du support, au format international sans le « + » (ex : 2250700000000).</summary>
    public const string WhatsAppSupport = "2250100000000";

    /// <summary>
    /// False while the key is empty or still starts with the "COLLE_ICI" marker; in that case
    /// tokens are never decoded and no server call is made.
    /// </summary>
    public static bool EstConfiguree => !string.IsNullOrEmpty(ClePublique) && !ClePublique.StartsWith("COLLE_ICI");
}
