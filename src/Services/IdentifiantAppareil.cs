/*
 * Builds a stable device identifier by hashing the Windows MachineGuid with SHA-256 behind a fixed
 * prefix, and caches the result in preferences.
 */
namespace BeltaZo.Services;
public static class IdentifiantAppareil
{
    private const string PrefId = "DTI_AppareilId_v2";
    public static string Obtenir()
    {
        string enregistre = Microsoft.Maui.Storage.Preferences.Default.Get<string>(PrefId, string.Empty);
        string brut = string.Empty;
        try
        {
            using var cle = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            brut = cle?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch { brut = string.Empty; }
        // When there is no registry value, the cached identifier is returned; a random GUID is
        // used only when there is no cache either, and from then on it persists only through that
        // cache.
        if (string.IsNullOrWhiteSpace(brut))
        {
            if (!string.IsNullOrEmpty(enregistre)) return enregistre;
            brut = System.Guid.NewGuid().ToString("N");
        }
        string hasch = System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("ZenbeTor|" + brut)));
        // Takes the first 12 uppercase hex digits, so a hash that starts A1B2C3D4E5F6 gives
        // DTI-A1B2-C3D4-E5F6.
        string identifiant = $"DTI-{hasch[..4]}-{hasch[4..8]}-{hasch[8..12]}";
        if (identifiant != enregistre)
            Microsoft.Maui.Storage.Preferences.Default.Set(PrefId, identifiant);
        return identifiant;
    }
}
