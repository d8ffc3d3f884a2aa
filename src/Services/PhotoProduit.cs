/*
 * Manages product and logo images kept in an ImagesProduits folder under the app data directory,
 * which the rest of the code refers to by bare file name. ObtenirAsync takes a photo from the
 * camera or the picker, saves it under a fresh GUID name after shrinking it with Win2D, and
 * returns that name. CheminComplet turns a name back into a path only when the file exists, and
 * Supprimer deletes quietly.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Win2D;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
namespace BeltaZo.Services;
public static class PhotoProduit
{
    /// <summary>
    /// The folder is created on every read, so callers can write into the returned path without
    /// checking first.
    /// </summary>
    public static string Dossier
    {
        get
        {
            string dossier = Path.Combine(FileSystem.AppDataDirectory, "ImagesProduits");
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }
    private const int TailleMax = 700;
    public static string? CheminComplet(string nomFichier)
    {
        if (string.IsNullOrWhiteSpace(nomFichier)) return null;
        string chemin = Path.Combine(Dossier, nomFichier);
        return File.Exists(chemin) ? chemin : null;
    }
    public static async Task<string?> ObtenirAsync(bool appareilPhoto, int tailleMax = TailleMax, bool png = false)
    {
        FileResult? photo;
        if (appareilPhoto)
        {
            // With the camera, null is returned when capture is unsupported or permission is
            // refused; a cancelled capture or pick also returns null.
            if (!MediaPicker.Default.IsCaptureSupported) return null;
            if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                return null;
            photo = await MediaPicker.Default.CapturePhotoAsync();
        }
        else
        {
            photo = await MediaPicker.Default.PickPhotoAsync();
        }
        if (photo == null) return null;
        string nom = $"{Guid.NewGuid():N}.{(png ? "png" : "jpg")}";
        string destination = Path.Combine(Dossier, nom);
        using (Stream source = await photo.OpenReadAsync())
        {
            // If shrinking fails, the photo is reopened and copied unchanged under the same name.
            if (!await EnregistrerReduiteAsync(source, destination, tailleMax, png))
            {
                using Stream deuxieme = await photo.OpenReadAsync();
                using var cible = File.Create(destination);
                await deuxieme.CopyToAsync(cible);
            }
        }
        return nom;
    }
    private static async Task<bool> EnregistrerReduiteAsync(Stream source,
                                                           string destination,
                                                           int tailleMax,
                                                           bool png)
    {
        try
        {
            var service = new W2DImageLoadingService();
            Microsoft.Maui.Graphics.IImage? image = service.FromStream(source);
            if (image == null) return false;
            // Downsize keeps the aspect ratio and fits the longer side to tailleMax, so with the
            // default a 1400 by 1050 image becomes 700 by 525.
            if (image.Width > tailleMax || image.Height > tailleMax)
                image = image.Downsize(tailleMax, true);
            using var aLiberer = image;
            using Stream cible = File.Create(destination);
            await image.SaveAsync(cible,
                                  png ? ImageFormat.Png : ImageFormat.Jpeg,
                                  0.80f);
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Photo] réduction impossible ({ex.GetType().Name}) : {ex.Message}");
            // Any partly written file is removed so the fallback copy starts from an empty
            // destination.
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            return false;
        }
    }
    public static void Supprimer(string nomFichier)
    {
        try
        {
            string? chemin = CheminComplet(nomFichier);
            if (chemin != null) File.Delete(chemin);
        }
        catch { }
    }
}
