using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeVo.Tests;

/// <summary>
/// Points ApplicationData and LocalApplicationData (XDG folders on Linux) at a temporary folder
/// before DepotManager and StockageLocal read them, so no run touches the real profile.
/// </summary>
static class Profil
{
    public static readonly string Dossier = Path.Combine(Path.GetTempPath(), "IxmeVo.Tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialiser()
    {
        // GetFolderPath gives an empty path for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Dossier, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dossier, "data")).FullName);
    }
}
