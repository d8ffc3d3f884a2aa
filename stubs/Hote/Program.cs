// Start command on this machine: does the Windows host's part (see Services.cs and
// Demarrage.cs), then prints the first page shown with its visible texts and buttons.
using BeltaZo.Hote;

string dossier = args.Length > 0
    ? Path.GetFullPath(args[0])
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeltaZo");
Plateforme.Installer(dossier);
Window fenetre = Demarrage.Lancer();
await Task.Delay(500);

Page page = fenetre.Page!;
Console.WriteLine($"Données : {dossier}");
Console.WriteLine($"Page : {page.GetType().Name}");
foreach (string texte in Demarrage.Textes(page))
    Console.WriteLine("  " + texte);
