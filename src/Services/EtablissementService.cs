/*
 * Stores the business details shown on tickets in app preferences, under keys that begin with
 * etab_, and keeps the logo as a bare file name inside the product image folder. Enregistrer trims
 * the text fields, deletes the previous logo file when the name changes, then raises Modifie so
 * listeners can reload through Lire. LogoBase64 turns the stored logo into a data URI for
 * embedding.
 */
using System;
using System.IO;
using Microsoft.Maui.Storage;
namespace BeltaZo.Services;
public class InfosEtablissement
{
    public string Nom { get; set; } = string.Empty;
    public string Adresse { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string MessageTicket { get; set; } = string.Empty;
    public string Logo { get; set; } = string.Empty;
    public bool EstRenseigne => !string.IsNullOrWhiteSpace(Nom);
    /// <summary>
    /// Null when Logo is blank or when its file no longer exists.
    /// </summary>
    public string? CheminLogo => PhotoProduit.CheminComplet(Logo);
}
public static class EtablissementService
{
    private const string Prefixe = "etab_";
    public static event Action? Modifie;
    public static InfosEtablissement Lire()
    {
        var p = Preferences.Default;
        return new InfosEtablissement
        {
            Nom         = p.Get(Prefixe + "nom",      string.Empty),
            Adresse     = p.Get(Prefixe + "adresse",  string.Empty),
            Telephone   = p.Get(Prefixe + "telephone", string.Empty),
            MessageTicket = p.Get(Prefixe + "message", string.Empty),
            Logo        = p.Get(Prefixe + "logo",     string.Empty)
        };
    }
    public static void Enregistrer(InfosEtablissement infos)
    {
        var ancien = Lire();
        // The old values are read first so that a logo file that was replaced or cleared can be
        // deleted; the logo name itself is stored without trimming.
        if (!string.IsNullOrEmpty(ancien.Logo) && ancien.Logo != infos.Logo)
            PhotoProduit.Supprimer(ancien.Logo);
        var p = Preferences.Default;
        p.Set(Prefixe + "nom",       (infos.Nom ?? string.Empty).Trim());
        p.Set(Prefixe + "adresse",   (infos.Adresse ?? string.Empty).Trim());
        p.Set(Prefixe + "telephone", (infos.Telephone ?? string.Empty).Trim());
        p.Set(Prefixe + "message",   (infos.MessageTicket ?? string.Empty).Trim());
        p.Set(Prefixe + "logo",      infos.Logo ?? string.Empty);
        Modifie?.Invoke();
    }
    public static string? LogoBase64()
    {
        try
        {
            var chemin = Lire().CheminLogo;
            if (chemin == null) return null;
            byte[] octets = File.ReadAllBytes(chemin);
            string type = chemin.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                          ? "image/png" : "image/jpeg";
            // A file over 150,000 bytes gives null rather than a very large URI, and so do a
            // missing file and any read error; only a .png extension yields image/png, and every
            // other file is labelled JPEG.
            return octets.Length > 150_000 ? null
                : "data:" + type + ";base64," + System.Convert.ToBase64String(octets);
        }
        catch { return null; }
    }
}
