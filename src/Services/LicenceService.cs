/*
 * Computes the licence state offline from a server-signed token, and refreshes that token online.
 * AppelerServeurAsync posts the device identifier, plus an activation code when there is one, to
 * the licence server. It checks the ECDSA signature through Decoder, then stores the token and
 * check times through StockageLocal. StatutActuel later re-reads and re-verifies the stored token.
 * It derives the state from the token's status, expiry date and server time, and keeps a
 * forward-only record of the latest clock time seen so it can detect a clock set back.
 * StatutChange fires after each successful online call so listeners can call StatutActuel again.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxmeVo.Services;

/// <summary>
/// Snapshot built by StatutActuel; Libelle, EstPro and PeutUtiliserModulesPro depend only on Etat
/// and Formule.
/// </summary>
public sealed class StatutLicence
{
    public EtatLicence Etat { get; init; }

    /// <summary>La license autorise l'application (essai ou active).</summary>
    public bool Autorise => Etat is EtatLicence.Essai or EtatLicence.Active;

    /// <summary>
    /// Filled even for Expiree and HorlogeModifiee; holds DateTime.MinValue when the token's date
    /// did not parse.
    /// </summary>
    public DateTime? DateExpiration { get; init; }

    /// <summary>Jours restants avant expiration (0 si la date est dépassée).</summary>
    public int JoursRestants { get; init; }

    /// <summary>Jours restants avant qu'une connexion internet ne devienne obligatoire.</summary>
    public int JoursAvantConnexion { get; init; }

    /// <summary>
    /// Null when the token carries no message or the state is HorlogeModifiee or NonActivee.
    /// </summary>
    public string MessageServeur { get; init; }

    public string Etablissement { get; init; } = string.Empty;

    /// <summary>Formule de la licence telle que signée par le serveur : « depot » ou « depotpro ».</summary>
    public string Formule { get; init; } = "depot";

    /// <summary>Vrai pour la formule Pro (l'essai en fait partie).</summary>
    public bool EstPro => Formule == "depotpro";

    public string NomFormule => EstPro ? "Dépôt Pro" : "Dépôt";

    /// <summary>
    /// Vrai si les modules réservés aux formules Pro (ex : consignation) sont utilisables :
    /// licence autorisée et formule Pro.
    /// </summary>
    public bool PeutUtiliserModulesPro => Autorise && EstPro;

    public DateTime? DerniereVerification { get; init; }

    /// <summary>Libellé court affiché dans la barre du haut.</summary>
    public string Libelle => Etat switch
    {
        EtatLicence.Essai => "ESSAI",
        EtatLicence.Active => EstPro ? "PRO" : "DÉPÔT",
        EtatLicence.Expiree => "EXPIRÉE",
        EtatLicence.Bloquee => "SUSPENDUE",
        EtatLicence.ConnexionRequise => "CONNEXION",
        EtatLicence.HorlogeModifiee => "DATE ?",
        _ => "NON ACTIVÉE"
    };
}

public static class LicenceService
{
    /// <summary>
    /// StockageLocal keys: the token JSON, the latest UTC time seen (ticks) and the time of the
    /// last successful server call (ticks).
    /// </summary>
    private const string CleJeton = "Licence_Jeton";
    private const string CleDerniereHeure = "Licence_DerniereHeure";
    private const string CleDerniereVerif = "Licence_DerniereVerif";

    /// <summary>
    /// Raised only by a successful server call, after the token is stored; StatutActuel never
    /// raises it.
    /// </summary>
    public static event Action StatutChange;

    /// <summary>État de la licence calculé entièrement hors ligne, à partir du dernier jeton signé.</summary>
    public static StatutLicence StatutActuel()
    {
        // A missing, unreadable or wrongly signed token, or one issued for another device
        // identifier, all yield NonActivee.
        var jeton = LireJetonEnregistre();
        var derniereVerif = LireDate(CleDerniereVerif);
        if (jeton is null || jeton.AppareilId != IdentifiantAppareil.Obtenir())
            return new StatutLicence { Etat = EtatLicence.NonActivee };

        var maintenant = DateTime.UtcNow;
        // MinValue when no time was recorded yet, which disables the first clock-rollback test.
        var dernierMaintenant = LireDate(CleDerniereHeure) ?? DateTime.MinValue;
        var heureConfiance = DateTime.SpecifyKind(jeton.HeureServeurUtc, DateTimeKind.Utc);
        // If the date does not parse, expiration stays DateTime.MinValue, so joursRestants is very
        // negative and the state becomes Expiree unless blocked or the clock check fails first.
        DateTime.TryParseExact(jeton.DateExpiration, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiration);
        // Trial tokens always count as Pro; a missing or other Formule falls back to depot.
        var formule = jeton.Statut == "essai" || jeton.Formule == "depotpro" ? "depotpro" : "depot";

        // ── Détection de retour d'horloge ──
        if ((dernierMaintenant > DateTime.MinValue && maintenant < dernierMaintenant.AddMinutes(-30))
            || maintenant < heureConfiance.AddHours(-24))
            return new StatutLicence { Etat = EtatLicence.HorlogeModifiee, DateExpiration = expiration, Etablissement = jeton.Etablissement, DerniereVerification = derniereVerif, Formule = formule };

        // Reached only when now is no more than 30 minutes behind the latest recorded time and no
        // more than 24 hours behind the token's server time; e.g. latest 10:00, now 9:40 passes,
        // now 9:20 gives HorlogeModifiee. The recorded time only moves forward here.
        if (maintenant > dernierMaintenant)
            StockageLocal.EcrireNombre(CleDerniereHeure, maintenant.Ticks);

        // The later of now and the latest recorded time, so a clock moved back by up to 30 minutes
        // cannot win back days.
        var repereTemps = maintenant > dernierMaintenant ? maintenant : dernierMaintenant;
        // Counted in local calendar days: on the expiry day itself this is 0 and still valid; the
        // next day it is -1 and the state becomes Expiree.
        var joursRestants = (expiration.Date - repereTemps.ToLocalTime().Date).Days;
        var limiteConnexion = heureConfiance.AddDays(LicenceConfig.JoursHorsLigne);
        // Rounded up: with JoursHorsLigne 7 and a token signed 5.9 days ago, 1.1 days remain and 2
        // is shown; past the limit it goes negative and is clamped to 0 below.
        var joursAvantConnexion = (int)Math.Ceiling((limiteConnexion - repereTemps).TotalDays);

        // Precedence is blocked, then expired by status or by date, then offline grace exceeded,
        // then trial versus active; any Statut other than bloque, expire or essai counts as
        // active.
        var etat = jeton.Statut == "bloque" ? EtatLicence.Bloquee
                 : jeton.Statut == "expire" || joursRestants < 0 ? EtatLicence.Expiree
                 : repereTemps > limiteConnexion ? EtatLicence.ConnexionRequise
                 : jeton.Statut == "essai" ? EtatLicence.Essai : EtatLicence.Active;

        return new StatutLicence
        {
            Etat = etat,
            DateExpiration = expiration,
            JoursRestants = Math.Max(joursRestants, 0),
            JoursAvantConnexion = Math.Max(joursAvantConnexion, 0),
            Etablissement = jeton.Etablissement,
            MessageServeur = jeton.Message,
            DerniereVerification = derniereVerif,
            Formule = formule,
        };
    }

    /// <summary>
    /// True when no online check has succeeded yet, or the last one is at least
    /// HeuresEntreVerifications hours old.
    /// </summary>
    public static bool VerificationConseillee()
    {
        var derniere = LireDate(CleDerniereVerif);
        return derniere is null || (DateTime.UtcNow - derniere.Value).TotalHours >= LicenceConfig.HeuresEntreVerifications;
    }

    /// <summary>
    /// A null code re-checks the existing licence; ActiverAsync sends the same request with an
    /// activation code.
    /// </summary>
    public static Task<(bool Ok, string Message)> VerifierEnLigneAsync() => AppelerServeurAsync("/api/licence/verifier", null);

    public static Task<(bool Ok, string Message)> ActiverAsync(string code) => AppelerServeurAsync("/api/licence/activer", code);

    /// <summary>
    /// Shared for the process; the 15-second timeout surfaces as TaskCanceledException and is
    /// mapped to the "server does not respond" message.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching for request, token and
    /// error bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns (false, message) for failures caught below rather than throwing; stored state
    /// changes only after the signature and device identifier both check out.
    /// </summary>
    private static async Task<(bool Ok, string Message)> AppelerServeurAsync(string chemin, string code)
    {
        if (!LicenceConfig.EstConfiguree)
            return (false, "Licence non configurée dans le logiciel (clé publique manquante).");
        // Only a local adapter check: a machine with a network but no internet still reaches the
        // HTTP call and the error messages below.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            return (false, "Pas de connexion internet. Connectez l'ordinateur puis réessayez.");

        try
        {
            // Serialized as camelCase JSON; code goes out as null for a plain verification.
            var demande = new
            {
                identifiant = IdentifiantAppareil.Obtenir(),
                code,
                produit = LicenceConfig.NomApplication,
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                nom = "PC " + Environment.MachineName
            };

            using var reponse = await Http.PostAsJsonAsync(LicenceConfig.ServeurUrl + chemin, demande, Json);
            // On a non-success status the server's JSON message is shown if it can be read,
            // otherwise a generic refusal.
            if (!reponse.IsSuccessStatusCode)
            {
                ReponseErreur erreur = null;
                try { erreur = await reponse.Content.ReadFromJsonAsync<ReponseErreur>(Json); } catch { /* corps non JSON */ }
                return (false, erreur?.Message ?? "Le serveur de licences a refusé la demande.");
            }

            var jeton = await reponse.Content.ReadFromJsonAsync<JetonLicence>(Json);
            var contenu = jeton is null ? null : Decoder(jeton);
            // The response is rejected unless its payload verifies against the embedded public key
            // and names this device.
            if (jeton is null || contenu is null || contenu.AppareilId != IdentifiantAppareil.Obtenir())
                return (false, "Réponse du serveur invalide.");

            // Le secret de synchronisation reste réservé à l'administration : il n'a pas besoin d'être conservé ici.
            jeton.SecretSynchro = null;
            // Only the signed Payload and Signature are persisted; StatutActuel re-verifies them
            // on every read.
            StockageLocal.EcrireTexte(CleJeton, JsonSerializer.Serialize(jeton, Json));
            StockageLocal.EcrireNombre(CleDerniereVerif, DateTime.UtcNow.Ticks);

            var maintenant = DateTime.UtcNow;
            // Uses the same 24-hour bound as StatutActuel, so a clock far behind the server is not
            // recorded. The write is unconditional, so a successful call can also move the marker
            // back to now after the clock had been set ahead.
            if (maintenant >= contenu.HeureServeurUtc.AddHours(-24))
                StockageLocal.EcrireNombre(CleDerniereHeure, maintenant.Ticks);

            // Raised after storage so a handler calling StatutActuel sees the new token.
            StatutChange?.Invoke();
            return (true, code is null ? "Licence vérifiée." : "Code activé avec succès !");
        }
        catch (TaskCanceledException)
        {
            // Also the path taken when the 15-second HttpClient timeout elapses.
            return (false, "Le serveur ne répond pas. Vérifiez la connexion et réessayez.");
        }
        catch (Exception)
        {
            // Any other failure, such as DNS, a refused connection or an unparsable success body,
            // gives one generic message.
            return (false, "Impossible de joindre le serveur de licences.");
        }
    }

    /// <summary>
    /// Returns null for a missing, unparsable or unverifiable stored token; the caller treats all
    /// of these as NonActivee.
    /// </summary>
    private static ContenuLicence LireJetonEnregistre()
    {
        try
        {
            var json = StockageLocal.LireTexte(CleJeton);
            if (string.IsNullOrEmpty(json)) return null;
            var jeton = JsonSerializer.Deserialize<JetonLicence>(json, Json);
            return jeton is null ? null : Decoder(jeton);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Vérifie la signature du jeton avant d'accorder la moindre confiance à son contenu.</summary>
    private static ContenuLicence Decoder(JetonLicence jeton)
    {
        // Without a configured public key, no token is accepted.
        if (!LicenceConfig.EstConfiguree) return null;
        try
        {
            // Malformed Base64 throws here and is caught, giving null just like a bad signature.
            var payload = Convert.FromBase64String(jeton.Payload);
            var signature = Convert.FromBase64String(jeton.Signature);

            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicenceConfig.ClePublique), out _);
            // The signature covers the raw payload bytes hashed with SHA-256; the payload is
            // parsed as JSON only after it verifies.
            if (!ecdsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null;

            return JsonSerializer.Deserialize<ContenuLicence>(payload, Json);
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? LireDate(string cle)
    {
        var ticks = StockageLocal.LireNombre(cle);
        // Missing or zero values (LireNombre returns 0) read as null; ticks are taken as UTC,
        // matching the UtcNow.Ticks written elsewhere.
        return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
    }

    // ── Structures du jeton ──────────────────────────────────────────────────
    private sealed class JetonLicence
    {
        /// <summary>
        /// Wire form returned by the server, with Base64 payload and signature.
        /// </summary>
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        /// <summary>
        /// Cleared before the token is persisted.
        /// </summary>
        public string SecretSynchro { get; set; }
    }

    private sealed class ContenuLicence
    {
        public string AppareilId { get; set; } = string.Empty;
        /// <summary>
        /// Compared against bloque, expire and essai; any other value counts as active.
        /// </summary>
        public string Statut { get; set; } = string.Empty;
        public string DateExpiration { get; set; } = string.Empty;
        public string Etablissement { get; set; } = string.Empty;
        /// <summary>
        /// Server's UTC clock at signing; it anchors the offline grace period and the 24-hour
        /// rollback bound.
        /// </summary>
        public DateTime HeureServeurUtc { get; set; }
        public string Message { get; set; }
        /// <summary>« depot » ou « depotpro ». Les licences émises avant cet ajout n'ont pas ce champ → null → formule Dépôt.</summary>
        public string Formule { get; set; }
    }

    private sealed class ReponseErreur
    {
        /// <summary>
        /// Only this field is read from error bodies.
        /// </summary>
        public string Message { get; set; }
    }
}
