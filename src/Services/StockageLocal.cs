/*
 * Keeps string key/value pairs in a JSON file under LocalApplicationData. The file is loaded once
 * and then cached in memory for the process. Every read and write takes the same lock, and each
 * write rewrites the whole file through a temporary file that then replaces the original. Numbers
 * are stored as decimal text.
 */
using System.IO;
using System.Text.Json;

namespace IxmeVo.Services;

/// <summary>Stockage clé/valeur très simple, dans un fichier local à l'utilisateur Windows.</summary>
public static class StockageLocal
{
    private static readonly object Verrou = new();
    private static readonly string Dossier = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxmeVo");
    private static readonly string Fichier = System.IO.Path.Combine(Dossier, "reglages.json");

    private static Dictionary<string, string> _valeurs;

    private static Dictionary<string, string> Valeurs()
    {
        if (_valeurs is not null) return _valeurs;
        try
        {
            if (File.Exists(Fichier))
                _valeurs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Fichier));
        }
        catch
        {
            _valeurs = null;
        }
        // An unreadable or corrupt file, or JSON null, yields an empty dictionary, which the next
        // write saves over the file.
        return _valeurs ?? (_valeurs = new Dictionary<string, string>());
    }

    public static string LireTexte(string cle, string defaut = "")
    {
        lock (Verrou)
            return Valeurs().TryGetValue(cle, out var v) ? v : defaut;
    }

    public static void EcrireTexte(string cle, string valeur)
    {
        lock (Verrou)
        {
            Valeurs()[cle] = valeur;
            try
            {
                Directory.CreateDirectory(Dossier);
                var temporaire = Fichier + ".tmp";
                File.WriteAllText(temporaire, JsonSerializer.Serialize(_valeurs));
                // Moving the complete .tmp over the file means a crash mid-write leaves the
                // previous file rather than a partial one.
                File.Move(temporaire, Fichier, overwrite: true);
            }
            catch
            {
                /* stockage indisponible : on conserve la valeur en mémoire pour cette session */
            }
        }
    }

    /// <summary>
    /// Missing or non-numeric values read as 0.
    /// </summary>
    public static long LireNombre(string cle)
        => long.TryParse(LireTexte(cle), out var v) ? v : 0L;

    public static void EcrireNombre(string cle, long valeur) => EcrireTexte(cle, valeur.ToString());
}
