/*
 * Derives a stable device identifier by hashing the Windows MachineGuid, and caches it in memory
 * and in local storage. When the registry value cannot be read, the stored identifier is reused.
 * Only when none is stored is a random GUID hashed instead, and the result is stored so the
 * machine keeps that identifier afterwards.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxmeVo.Services;

public static class IdentifiantAppareil
{
    private const string CleId = "AppareilId";
    private static string? _cache;

    public static string Obtenir()
    {
        if (_cache is not null) return _cache;

        var memorise = StockageLocal.LireTexte(CleId, "");

        var machineGuid = string.Empty;
        try
        {
            using var cle = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = cle?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            machineGuid = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            if (!string.IsNullOrEmpty(memorise)) return _cache = memorise;
            machineGuid = Guid.NewGuid().ToString("N");
        }

        var empreinte = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("IxmeVo|" + machineGuid)));
        // Keeps the first 12 hex characters of the SHA-256 digest as three groups of four after
        // the DDP- prefix.
        var id = $"DDP-{empreinte[..4]}-{empreinte.Substring(4, 4)}-{empreinte.Substring(8, 4)}";

        if (id != memorise) StockageLocal.EcrireTexte(CleId, id);
        return _cache = id;
    }
}
