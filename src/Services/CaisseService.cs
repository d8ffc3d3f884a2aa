/*
 * Static cash-register service working on the shared SQLite database. On first use it creates its
 * own tables and adds bar columns to Produits and LignesCommande, then handles PIN login for team
 * members, the product list, checkout and cancellation with stock changes, the daily journal,
 * customer credits and JSON documents for sync. Each method that touches the database opens its
 * own connection through Ouvrir, which runs Initialiser until the _initialise flag is set.
 * ServeurConnecte is shared state: Connecter sets it, Deconnecter and DesactiverMembre clear it,
 * and Encaisser refuses to run without it. DocumentsPourSynchro builds its output from
 * CommandesDuJour, Resume, ParServeur and CreditsEnCours.
 */
using System.Globalization;
using System.Text.Json;
using BeltaZo.Data;
using BeltaZo.Models;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Services;

public static class CaisseService
{
    /// <summary>
    /// Fixed-width invariant format, so substr(DateHeure, 1, 7) yields the "yyyy-MM" month and
    /// substr(DateHeure, 1, 10) the day. Text ordering of these values then matches chronological
    /// order, which the ORDER BY and GROUP BY queries below rely on.
    /// </summary>
    private const string FormatDate = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Set only at the end of Initialiser, so if a schema statement throws, the next Ouvrir call
    /// runs the whole initialisation again.
    /// </summary>
    private static bool _initialise;

    /// <summary>
    /// Set only by Connecter after a successful PIN check. Encaisser copies its Id and Nom into
    /// every order it writes.
    /// </summary>
    public static MembreEquipe? ServeurConnecte { get; private set; }

    public static void Deconnecter() => ServeurConnecte = null;

    public static void Initialiser()
    {
        if (_initialise) return;
        // Opened with initialiser false because Ouvrir(true) would call Initialiser again before
        // the flag is set, and recurse without end.
        using var conn = Ouvrir(false);
        // IF NOT EXISTS makes every schema statement harmless to repeat on a database that already
        // has these tables.
        Executer(conn, @"CREATE TABLE IF NOT EXISTS Equipe (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT NOT NULL, PinHash TEXT NOT NULL,
                Role TEXT NOT NULL DEFAULT 'serveur', Actif INTEGER NOT NULL DEFAULT 1, DateCreation TEXT);");
        Executer(conn, @"CREATE TABLE IF NOT EXISTS Commandes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, DateHeure TEXT NOT NULL, ServeurId INTEGER, ServeurNom TEXT,
                Total REAL NOT NULL, ModePaiement TEXT NOT NULL, ClientNom TEXT,
                CreditRegle INTEGER NOT NULL DEFAULT 0, DateReglement TEXT, ModeReglement TEXT,
                Annulee INTEGER NOT NULL DEFAULT 0, AnnuleePar TEXT);");
        Executer(conn, @"CREATE TABLE IF NOT EXISTS LignesCommande (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, CommandeId INTEGER NOT NULL, ProduitId INTEGER,
                ProduitNom TEXT, Quantite INTEGER NOT NULL, PrixUnitaire REAL NOT NULL, SousTotal REAL NOT NULL);");
        // Migration : anciennes bases (avant la gestion en bouteilles) — colonnes ajoutées sans perte.
        AjouterColonne(conn, "Produits", "ImagePath", "TEXT");
        // Produits is not created here; if that table is absent, AjouterColonne finds no columns
        // and leaves it alone.
        AjouterColonne(conn, "Produits", "VenteDose", "INTEGER NOT NULL DEFAULT 0");
        AjouterColonne(conn, "Produits", "DosesParBouteille", "INTEGER NOT NULL DEFAULT 0");
        AjouterColonne(conn, "Produits", "PrixDose", "REAL NOT NULL DEFAULT 0");
        // Lines written before this migration are read as whole bottles with zero stock quantity
        // and zero purchase cost.
        AjouterColonne(conn, "LignesCommande", "Unite", "TEXT NOT NULL DEFAULT 'bouteille'");
        AjouterColonne(conn, "LignesCommande", "QuantiteStock", "REAL NOT NULL DEFAULT 0");
        AjouterColonne(conn, "LignesCommande", "CoutAchat", "REAL NOT NULL DEFAULT 0");
        // Indexes on the column the journal queries filter on and on the key they join lines by.
        Executer(conn, "CREATE INDEX IF NOT EXISTS IX_Commandes_Date ON Commandes(DateHeure);");
        Executer(conn, "CREATE INDEX IF NOT EXISTS IX_Lignes_Commande ON LignesCommande(CommandeId);");
        _initialise = true;
    }

    /// <summary>
    /// With the default true, the schema exists before any query runs. The caller owns and disposes
    /// the returned connection.
    /// </summary>
    private static SqliteConnection Ouvrir(bool initialiser = true)
    {
        if (initialiser) Initialiser();
        var conn = DatabaseHelper.GetConnection();
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Parameters are (name, value) pairs. A null value is bound as DBNull.Value so that SQL NULL
    /// is stored.
    /// </summary>
    private static void Executer(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds a column only when the table exists and does not already have it. Any exception is
    /// swallowed, as the existing comment states.
    /// </summary>
    private static void AjouterColonne(SqliteConnection c, string table, string colonne, string type)
    {
        // Une table absente est ignorée, et une erreur de migration ne doit jamais faire tomber l'encaissement.
        try
        {
            var existe = false;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + table + ");";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    existe = true;
                    // Matching is case-insensitive, so a column that differs only in case counts
                    // as present and the method returns without altering anything.
                    if (string.Equals(r.GetString(1), colonne, StringComparison.OrdinalIgnoreCase)) return;
                }
            }
            // existe is true only if at least one column row was read, which means the table
            // exists.
            if (existe) Executer(c, $"ALTER TABLE {table} ADD COLUMN {colonne} {type};");
        }
        catch (Exception) { }
    }

    /// <summary>Le « mode bar » s'active lorsque la licence autorise la Caisse et qu'au moins un membre d'équipe existe.</summary>
    public static bool ModeBarActif()
    {
        // Any exception, from the licence check or from the database, makes bar mode count as off
        // instead of propagating.
        try { return LicenceService.StatutActuel().PeutUtiliserCaisse && Equipe().Count > 0; }
        catch { return false; }
    }
    /// <summary>
    /// Local time in FormatDate. This is used for order, creation and settlement timestamps.
    /// </summary>
    private static string Maintenant() => DateTime.Now.ToString(FormatDate, CultureInfo.InvariantCulture);

    /// <summary>
    /// SQLite values are dynamically typed: integers come back as long, REAL as double, and text is
    /// parsed with invariant culture. For example, the text "12.5" gives 12.5m. NULL, unparsable
    /// text and any other type all give 0.
    /// </summary>
    private static decimal Nombre(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return 0m;
        return r.GetValue(i) switch
        {
            long l => l,
            double d => (decimal)d,
            string s when decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) => v,
            _ => 0m
        };
    }

    /// <summary>
    /// NULL becomes an empty string and other values are converted invariantly. For example, the
    /// integer 3 becomes "3".
    /// </summary>
    private static string Texte(SqliteDataReader r, int i) => r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;

    // ==================== ÉQUIPE & AUTHENTIFICATION ====================

    public static List<MembreEquipe> Equipe()
    {
        // Only active members are returned, and PinHash is never loaded. Role DESC puts "serveur"
        // before "gerant" because 's' sorts after 'g'; names are ordered within each role.
        using var conn = Ouvrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id, Nom, Role FROM Equipe WHERE Actif = 1 ORDER BY Role DESC, Nom";
        using var r = cmd.ExecuteReader();
        var l = new List<MembreEquipe>();
        while (r.Read()) l.Add(new MembreEquipe { Id = r.GetInt64(0), Nom = Texte(r, 1), Role = Texte(r, 2) });
        return l;
    }

    /// <summary>Au moins un gérant doit exister avant de pouvoir utiliser le mode bar.</summary>
    public static bool ExisteUnGerant() => Equipe().Any(m => m.EstGerant);

    /// <summary>Retourne un message d'erreur, ou null si le membre est créé.</summary>
    public static string? AjouterMembre(string nom, string pin, string role)
    {
        // The name is trimmed before the length check, so " A " fails the 2-character minimum.
        nom = nom.Trim();
        if (nom.Length < 2) return "Saisissez le nom (2 lettres minimum).";
        if (pin.Length != 4 || !pin.All(char.IsDigit)) return "Le code PIN doit faire exactement 4 chiffres.";
        // Any role other than the two known values is stored as "serveur" without an error.
        if (role is not ("gerant" or "serveur")) role = "serveur";
        // The duplicate check is case-insensitive but covers only active members, because Equipe
        // filters on Actif = 1. A deactivated member's name can therefore be reused.
        if (Equipe().Any(m => string.Equals(m.Nom, nom, StringComparison.OrdinalIgnoreCase))) return "Un membre porte déjà ce nom.";
        using var conn = Ouvrir();
        // Only the salted value from HacherPin is stored, never the PIN itself.
        Executer(conn, "INSERT INTO Equipe (Nom, PinHash, Role, Actif, DateCreation) VALUES (@n, @p, @r, 1, @d)",
            ("@n", nom), ("@p", HacherPin(pin)), ("@r", role), ("@d", Maintenant()));
        return null;
    }

    public static void DesactiverMembre(long id)
    {
        using var conn = Ouvrir();
        // Désactivé plutôt que supprimé : les commandes passées gardent le nom du serveur.
        Executer(conn, "UPDATE Equipe SET Actif = 0 WHERE Id = @id", ("@id", id));
        // Ends the session if the member being deactivated is the one currently logged in.
        if (ServeurConnecte?.Id == id) Deconnecter();
    }

    public static string? ChangerPin(long id, string pin)
    {
        // Applies the same 4-digit rule as AjouterMembre. An Id that does not exist updates no row
        // and still returns null.
        if (pin.Length != 4 || !pin.All(char.IsDigit)) return "Le code PIN doit faire exactement 4 chiffres.";
        using var conn = Ouvrir();
        Executer(conn, "UPDATE Equipe SET PinHash = @p WHERE Id = @id", ("@p", HacherPin(pin)), ("@id", id));
        return null;
    }

    public static bool Connecter(MembreEquipe membre, string pin)
    {
        // VerifierPin requires Actif = 1, so a deactivated member cannot log in even with the
        // right PIN.
        if (!VerifierPin(membre.Id, pin)) return false;
        ServeurConnecte = membre;
        return true;
    }

    /// <summary>Vrai si le PIN saisi appartient à un gérant, quel que soit le membre (menu Paramètres).</summary>
    public static bool EstPinGerant(string pin) =>
        Equipe().Where(m => m.EstGerant).Any(m => VerifierPin(m.Id, pin));

    /// <summary>
    /// The match is the first active manager, in name order, whose PIN fits. If two managers share
    /// a PIN, the name that sorts first wins. "Gérant" is returned when nothing matches.
    /// </summary>
    public static string NomGerantDuPin(string pin) =>
        Equipe().Where(m => m.EstGerant).FirstOrDefault(m => VerifierPin(m.Id, pin))?.Nom ?? "Gérant";

    /// <summary>
    /// The stored value is "salt:hash". SHA-256 is computed over UTF-8 of salt + "|" + PIN, and the
    /// result is compared in constant time with the decoded hex hash. A missing row, an empty value
    /// or a value without exactly one colon gives false.
    /// </summary>
    private static bool VerifierPin(long id, string pin)
    {
        using var conn = Ouvrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT PinHash FROM Equipe WHERE Id = @id AND Actif = 1";
        cmd.Parameters.AddWithValue("@id", id);
        if (cmd.ExecuteScalar() is not string stocke || string.IsNullOrEmpty(stocke)) return false;
        var parts = stocke.Split(':');
        if (parts.Length != 2) return false;
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(parts[0] + "|" + pin));
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]), hash);
    }

    /// <summary>
    /// Every call draws a new 16-byte salt, so the same PIN stores differently each time. The salt
    /// is 32 hex characters and the hash 64, giving 97 characters with the colon.
    /// </summary>
    private static string HacherPin(string pin)
    {
        var sel = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sel + "|" + pin)));
        return sel + ":" + hash;
    }

    // ==================== PRODUITS ====================

    public static List<ProduitCaisse> Produits()
    {
        // Soft-deleted products (EstSupprime other than 0) are excluded.
        using var conn = Ouvrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id, Nom, PrixVente, ImagePath, VenteDose, DosesParBouteille, PrixDose,
                                       PrixAchatCasier, TypeCasier, StockInitial
                                FROM Produits WHERE EstSupprime = 0 ORDER BY Nom";
        using var r = cmd.ExecuteReader();
        var l = new List<ProduitCaisse>();
        while (r.Read())
        {
            var bouteillesParCasier = Nombre(r, 8); // TypeCasier = nb de bouteilles par casier
            // CoutBouteille is the case purchase price divided by bottles per case, rounded to 2
            // decimals. For example, 12000 over 24 bottles gives 500.00. When TypeCasier is 0 or
            // unreadable, the case price is used as is. Stock is the running StockInitial value
            // that AjusterStock changes. VenteDose is true only when the stored value is 1.
            l.Add(new ProduitCaisse
            {
                Id = r.GetInt64(0),
                Nom = Texte(r, 1),
                PrixVente = Nombre(r, 2),
                CheminImage = PhotoProduit.CheminComplet(Texte(r, 3)),
                VenteDose = Nombre(r, 4) == 1,
                DosesParBouteille = (int)Nombre(r, 5),
                PrixDose = Nombre(r, 6),
                CoutBouteille = bouteillesParCasier > 0 ? Math.Round(Nombre(r, 7) / bouteillesParCasier, 2) : Nombre(r, 7),
                Stock = Nombre(r, 9)
            });
        }
        return l;
    }

    // ==================== ENCAISSEMENT ====================

    /// <summary>Enregistre la commande et retourne son numéro. Lève si la liste est vide.</summary>
    public static long Encaisser(IEnumerable<LigneTicket> lignes, string modePaiement, string? clientNom)
    {
        // Throws before any database work if nobody is logged in.
        var serveur = ServeurConnecte ?? throw new InvalidOperationException("Aucun serveur connecté.");
        // Lines with a zero or negative quantity are dropped before the empty check and before the
        // total is computed.
        var liste = lignes.Where(l => l.Quantite > 0).ToList();
        if (liste.Count == 0) throw new InvalidOperationException("Le ticket est vide.");
        var total = liste.Sum(l => l.SousTotal);

        using var conn = Ouvrir();
        // The order header, its lines and every stock change commit together. If anything throws
        // before Commit, disposing the transaction rolls it back and nothing is written.
        using var tx = conn.BeginTransaction();
        long commandeId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // last_insert_rowid() in the same command returns the new order Id through
            // ExecuteScalar.
            cmd.CommandText = @"INSERT INTO Commandes (DateHeure, ServeurId, ServeurNom, Total, ModePaiement, ClientNom)
                                    VALUES (@d, @sid, @snom, @t, @m, @c); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@d", Maintenant());
            cmd.Parameters.AddWithValue("@sid", serveur.Id);
            cmd.Parameters.AddWithValue("@snom", serveur.Nom);
            // Decimal amounts are stored as double in the REAL columns.
            cmd.Parameters.AddWithValue("@t", (double)total);
            cmd.Parameters.AddWithValue("@m", modePaiement);
            // The client name is trimmed; a null name is stored as NULL.
            cmd.Parameters.AddWithValue("@c", (object?)clientNom?.Trim() ?? DBNull.Value);
            commandeId = Convert.ToInt64(cmd.ExecuteScalar());
        }
        foreach (var l in liste)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO LignesCommande (CommandeId, ProduitId, ProduitNom, Quantite, PrixUnitaire, SousTotal,
                                                                Unite, QuantiteStock, CoutAchat)
                                    VALUES (@cid, @pid, @nom, @q, @pu, @st, @u, @qs, @ca)";
            cmd.Parameters.AddWithValue("@cid", commandeId);
            cmd.Parameters.AddWithValue("@pid", l.Produit.Id);
            // The line's Libelle, not the product's catalogue name, is what journals and sync
            // group by as ProduitNom.
            cmd.Parameters.AddWithValue("@nom", l.Libelle);
            cmd.Parameters.AddWithValue("@q", l.Quantite);
            cmd.Parameters.AddWithValue("@pu", (double)l.PrixUnitaire);
            cmd.Parameters.AddWithValue("@st", (double)l.SousTotal);
            cmd.Parameters.AddWithValue("@u", l.Unite);
            cmd.Parameters.AddWithValue("@qs", (double)l.QuantiteStock);
            cmd.Parameters.AddWithValue("@ca", (double)l.CoutAchat);
            cmd.ExecuteNonQuery();
            // Stock goes down by QuantiteStock, the base-unit amount LigneTicket computes, not by
            // Quantite. Annuler adds the same stored value back.
            AjusterStock(conn, tx, l.Produit.Id, -l.QuantiteStock);
        }
        tx.Commit();
        return commandeId;
    }

    /// <summary>Annule une commande : remet les quantités en stock. Idempotent.</summary>
    public static void Annuler(long commandeId, string parQui)
    {
        // Restoring stock and flagging the order happen in one transaction, so a cancellation is
        // either fully applied or not applied at all.
        using var conn = Ouvrir();
        using var tx = conn.BeginTransaction();
        {
            using var chk = conn.CreateCommand();
            chk.Transaction = tx;
            chk.CommandText = "SELECT Annulee FROM Commandes WHERE Id = @id";
            chk.Parameters.AddWithValue("@id", commandeId);
            // An unknown Id gives null from ExecuteScalar, which is treated as 1, so it is a no-op
            // just like an order that is already cancelled. The early return disposes the
            // transaction without committing it.
            if (Convert.ToInt64(chk.ExecuteScalar() ?? 1L) == 1L) return; // déjà annulée
        }
        var lignes = new List<(long, decimal)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Lines with a NULL ProduitId are skipped, so no stock change is attempted for them.
            cmd.CommandText = "SELECT ProduitId, QuantiteStock FROM LignesCommande WHERE CommandeId = @id";
            cmd.Parameters.AddWithValue("@id", commandeId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(0)) lignes.Add((r.GetInt64(0), Nombre(r, 1)));
        }
        // énumération hors du lecteur ouvert (les deux partagent la connexion)
        foreach (var (pid, qte) in lignes)
            AjusterStock(conn, tx, pid, qte);
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The flag is set last, inside the same transaction. A repeat call then stops at the
            // check above, which is what makes the method idempotent.
            cmd.CommandText = "UPDATE Commandes SET Annulee = 1, AnnuleePar = @p WHERE Id = @id";
            cmd.Parameters.AddWithValue("@p", parQui);
            cmd.Parameters.AddWithValue("@id", commandeId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Ajuste le stock d'un produit (variation signée en unités de base).</summary>
    private static void AjusterStock(SqliteConnection c, SqliteTransaction tx, long produitId, decimal variation)
    {
        // A zero change writes nothing, so DateModification stays as it was.
        if (variation == 0) return;
        decimal actuel;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT StockInitial FROM Produits WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", produitId);
            using var r = cmd.ExecuteReader();
            // An unknown product is silently skipped, and the surrounding transaction continues.
            if (!r.Read()) return;
            actuel = Nombre(r, 0);
        }
        using var upd = c.CreateCommand();
        upd.Transaction = tx;
        upd.CommandText = "UPDATE Produits SET StockInitial = @s, DateModification = @d WHERE Id = @id";
        // The result is rounded to 4 decimals. For example, 10 + (-0.33333) stores 9.6667.
        upd.Parameters.AddWithValue("@s", Math.Round(actuel + variation, 4));
        // This stamp is in UTC, while order timestamps come from local-time Maintenant.
        upd.Parameters.AddWithValue("@d", DateTime.UtcNow.ToString(FormatDate, CultureInfo.InvariantCulture));
        upd.Parameters.AddWithValue("@id", produitId);
        upd.ExecuteNonQuery();
    }

    // ==================== GESTION DES BOUTEILLES (gérant) ====================

    public sealed class OptionsBar
    {
        /// <summary>
        /// Mirrors the four Produits columns added by Initialiser; the defaults are what an unknown
        /// product reads as.
        /// </summary>
        public string ImagePath { get; set; } = string.Empty;
        public bool VenteDose { get; set; }
        public int DosesParBouteille { get; set; }
        public decimal PrixDose { get; set; }
    }

    /// <summary>
    /// An unknown Id returns the default options: empty path, false, 0 and 0.
    /// </summary>
    public static OptionsBar LireOptions(long produitId)
    {
        using var conn = Ouvrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ImagePath, VenteDose, DosesParBouteille, PrixDose FROM Produits WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", produitId);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new OptionsBar { ImagePath = Texte(r, 0), VenteDose = Nombre(r, 1) == 1, DosesParBouteille = (int)Nombre(r, 2), PrixDose = Nombre(r, 3) }
            : new OptionsBar();
    }

    /// <summary>
    /// An empty ImagePath is stored as NULL, which Texte reads back as an empty string, so the
    /// value round-trips. The bool is stored as 1 or 0.
    /// </summary>
    public static void EnregistrerOptions(long produitId, OptionsBar o)
    {
        using var conn = Ouvrir();
        Executer(conn, "UPDATE Produits SET ImagePath = @i, VenteDose = @v, DosesParBouteille = @d, PrixDose = @p WHERE Id = @id",
            ("@i", string.IsNullOrEmpty(o.ImagePath) ? null : o.ImagePath), ("@v", o.VenteDose ? 1 : 0),
            ("@d", o.DosesParBouteille), ("@p", (double)o.PrixDose), ("@id", produitId));
    }

    /// <summary>Id du dernier produit enregistré (sert à rattacher une photo juste sélectionnée).</summary>
    public static long DernierProduitAjoute()
    {
        // Returns the highest Id. MAX over an empty table yields NULL rather than a long, so the
        // method then returns 0.
        using var conn = Ouvrir();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(Id) FROM Produits";
        return cmd.ExecuteScalar() is long l ? l : 0;
    }

    /// <summary>Chiffre d'affaires (vente / coût d'achat) par mois, « YYYY-MM » → (VenteTotale, Capital).</summary>
    public static Dictionary<string, (decimal VenteTotale, decimal Capital)> TotauxParMois()
    {
        // Two passes keyed by "yyyy-MM". The first fills sales with Capital 0, and the second sets
        // Capital while keeping the sales figure, or 0 if that month only has lines. Cancelled
        // orders are excluded. For example, orders totalling 5000 with line costs of 3200 give
        // (5000, 3200).
        var map = new Dictionary<string, (decimal, decimal)>();
        using var conn = Ouvrir();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT substr(DateHeure, 1, 7), SUM(Total) FROM Commandes WHERE Annulee = 0 GROUP BY 1";
            using var r = cmd.ExecuteReader();
            while (r.Read()) map[Texte(r, 0)] = (Nombre(r, 1), 0);
        }
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT substr(co.DateHeure, 1, 7), SUM(l.CoutAchat) FROM LignesCommande l
                                    JOIN Commandes co ON co.Id = l.CommandeId WHERE co.Annulee = 0 GROUP BY 1";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var cle = Texte(r, 0);
                var existant = map.TryGetValue(cle, out var v) ? v : (0m, 0m);
                map[cle] = (existant.Item1, Nombre(r, 1));
            }
        }
        return map;
    }

    // ==================== JOURNAL DU JOUR ====================

    private static string Jour(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Article summaries are built on the same connection before the order query, and that reader
    /// is closed when the helper returns. Cancelled orders are included with their flag, newest
    /// first.
    /// </summary>
    public static List<CommandeResume> CommandesDuJour(DateTime jour)
    {
        using var conn = Ouvrir();
        var articles = ArticlesParCommande(conn, jour);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id, DateHeure, ServeurNom, Total, ModePaiement, ClientNom, Annulee
                                FROM Commandes WHERE substr(DateHeure, 1, 10) = @j ORDER BY Id DESC";
        cmd.Parameters.AddWithValue("@j", Jour(jour));
        using var r = cmd.ExecuteReader();
        var l = new List<CommandeResume>();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            l.Add(new CommandeResume
            {
                Id = id,
                DateHeure = Texte(r, 1),
                ServeurNom = Texte(r, 2),
                Total = Nombre(r, 3),
                ModePaiement = Texte(r, 4),
                ClientNom = Texte(r, 5),
                Annulee = !r.IsDBNull(6) && r.GetInt64(6) == 1,
                Articles = articles.TryGetValue(id, out var a) ? a : string.Empty
            });
        }
        return l;
    }

    /// <summary>
    /// With a null day, lines of every order are read; otherwise only lines of orders on that day.
    /// Each order gets "quantity name" entries in line Id order, joined by ", ", so lines (2, A)
    /// and (1, B) give "2 A, 1 B". Cancelled orders are not filtered out here.
    /// </summary>
    private static Dictionary<long, string> ArticlesParCommande(SqliteConnection c, DateTime? jour)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = jour is null
            ? "SELECT CommandeId, ProduitNom, Quantite FROM LignesCommande ORDER BY Id"
            : @"SELECT l.CommandeId, l.ProduitNom, l.Quantite FROM LignesCommande l
                    JOIN Commandes co ON co.Id = l.CommandeId WHERE substr(co.DateHeure, 1, 10) = @j ORDER BY l.Id";
        if (jour is not null) cmd.Parameters.AddWithValue("@j", Jour(jour.Value));
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<long, List<string>>();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            // The first line of an order creates its list; later lines append to it.
            if (!map.TryGetValue(id, out var liste)) map[id] = liste = [];
            liste.Add($"{r.GetInt64(2)} {Texte(r, 1)}");
        }
        return map.ToDictionary(k => k.Key, v => string.Join(", ", v.Value));
    }

    /// <summary>
    /// Cancelled orders are excluded. Payment modes must match "especes", "mobile" or "credit"
    /// exactly; any other mode counts only in Total. For example, 3000 in cash plus 2000 by mobile
    /// gives Total 5000, Especes 3000, Mobile 2000 and Credit 0.
    /// </summary>
    public static ResumeJourCaisse Resume(IEnumerable<CommandeResume> commandes)
    {
        var valides = commandes.Where(x => !x.Annulee).ToList();
        return new ResumeJourCaisse
        {
            Total = valides.Sum(x => x.Total),
            Especes = valides.Where(x => x.ModePaiement == "especes").Sum(x => x.Total),
            Mobile = valides.Where(x => x.ModePaiement == "mobile").Sum(x => x.Total),
            Credit = valides.Where(x => x.ModePaiement == "credit").Sum(x => x.Total),
            NombreCommandes = valides.Count
        };
    }

    /// <summary>
    /// Groups by the server name stored on each order, not by member Id, and sorts by total,
    /// highest first.
    /// </summary>
    public static List<StatServeur> ParServeur(IEnumerable<CommandeResume> commandes) =>
        commandes.Where(x => !x.Annulee)
            .GroupBy(x => x.ServeurNom)
            .Select(g => new StatServeur { Nom = g.Key, NombreCommandes = g.Count(), Total = g.Sum(x => x.Total) })
            .OrderByDescending(s => s.Total).ToList();

    // ==================== CRÉDITS CLIENTS ====================

    public static List<CreditClient> CreditsEnCours()
    {
        using var conn = Ouvrir();
        // Articles are loaded for every order, with no day filter, because unpaid credits can date
        // from any day.
        var articles = ArticlesParCommande(conn, null);
        using var cmd = conn.CreateCommand();
        // Only unpaid credit orders that are not cancelled are listed, oldest first.
        cmd.CommandText = @"SELECT Id, ClientNom, DateHeure, ServeurNom, Total FROM Commandes
                                WHERE ModePaiement = 'credit' AND CreditRegle = 0 AND Annulee = 0 ORDER BY DateHeure";
        using var r = cmd.ExecuteReader();
        var l = new List<CreditClient>();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            l.Add(new CreditClient
            {
                CommandeId = id,
                ClientNom = Texte(r, 1),
                DateHeure = Texte(r, 2),
                ServeurNom = Texte(r, 3),
                Montant = Nombre(r, 4),
                Articles = articles.TryGetValue(id, out var a) ? a : string.Empty
            });
        }
        return l;
    }

    /// <summary>
    /// Settles by Id with no condition on payment mode or cancellation. A settled order leaves
    /// CreditsEnCours because that query requires CreditRegle = 0.
    /// </summary>
    public static void ReglerCredit(long commandeId, string modeReglement)
    {
        using var conn = Ouvrir();
        Executer(conn, "UPDATE Commandes SET CreditRegle = 1, DateReglement = @d, ModeReglement = @m WHERE Id = @id",
            ("@d", Maintenant()), ("@m", modeReglement), ("@id", commandeId));
    }

    // ==================== SYNCHRONISATION ====================

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Documents JSON à synchroniser, identifiés par leur id.</summary>
    public static Dictionary<string, string> DocumentsPourSynchro()
    {
        // Keys are "caisse-" plus the day for each day, and "credits" for open credits.
        var docs = new Dictionary<string, string>();
        using var conn = Ouvrir();

        // Les 60 derniers jours ayant des commandes.
        var jours = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            // These are the 60 most recent days that have any order, cancelled ones included, not
            // the last 60 calendar days.
            cmd.CommandText = "SELECT DISTINCT substr(DateHeure, 1, 10) FROM Commandes ORDER BY 1 DESC LIMIT 60";
            using var r = cmd.ExecuteReader();
            while (r.Read()) jours.Add(Texte(r, 0));
        }
        // With no orders at all, the dictionary is returned empty, without a credits document.
        if (jours.Count == 0) return docs;

        foreach (var jourTexte in jours)
        {
            // A date prefix that does not parse as yyyy-MM-dd is skipped.
            if (!DateTime.TryParseExact(jourTexte, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var jour)) continue;
            var commandes = CommandesDuJour(jour);
            var resume = Resume(commandes);
            // Coût d'achat du jour, pour la marge.
            decimal cout = 0;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT SUM(l.CoutAchat) FROM LignesCommande l JOIN Commandes co ON co.Id = l.CommandeId
                                            WHERE substr(co.DateHeure, 1, 10) = @j AND co.Annulee = 0";
                cmd.Parameters.AddWithValue("@j", jourTexte);
                // SUM over no rows returns NULL, so the cost stays 0.
                if (cmd.ExecuteScalar() is { } o && o is not DBNull) cout = Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            }
            // Products are grouped by the stored line label, and cancelled orders are excluded.
            var produits = new Dictionary<string, (decimal Qte, decimal Montant)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT l.ProduitNom, SUM(l.Quantite), SUM(l.SousTotal) FROM LignesCommande l
                                        JOIN Commandes co ON co.Id = l.CommandeId
                                        WHERE substr(co.DateHeure, 1, 10) = @j AND co.Annulee = 0 GROUP BY l.ProduitNom";
                cmd.Parameters.AddWithValue("@j", jourTexte);
                using var r = cmd.ExecuteReader();
                while (r.Read()) produits[Texte(r, 0)] = (Nombre(r, 1), Nombre(r, 2));
            }
            // margeBrute is the valid sales total minus the purchase cost; for example, 20000 -
            // 12500 = 7500. Because CommandesDuJour orders by Id DESC, Take(40) keeps the 40
            // newest orders.
            docs["caisse-" + jourTexte] = JsonSerializer.Serialize(new
            {
                date = jourTexte,
                total = resume.Total,
                margeBrute = resume.Total - cout,
                especes = resume.Especes,
                mobile = resume.Mobile,
                credit = resume.Credit,
                nbCommandes = resume.NombreCommandes,
                nbAnnulees = commandes.Count(x => x.Annulee),
                serveurs = ParServeur(commandes).Select(s => new { nom = s.Nom, nb = s.NombreCommandes, total = s.Total }),
                produits = produits.OrderByDescending(p => p.Value.Montant)
                    .Select(p => new { nom = p.Key, quantite = p.Value.Qte, montant = p.Value.Montant }),
                commandes = commandes.Take(40).Select(x => new { heure = x.Heure, serveur = x.ServeurNom, total = x.Total, mode = x.ModePaiement, client = x.ClientNom, annulee = x.Annulee, articles = x.Articles })
            }, Json);
        }

        // Crédits en cours.
        var credits = CreditsEnCours();
        // The credits total is the sum of all open credit amounts; each client entry carries its
        // date, amount and server.
        docs["credits"] = JsonSerializer.Serialize(new
        {
            total = credits.Sum(x => x.Montant),
            clients = credits.Select(x => new { client = x.ClientNom, date = x.DateHeure, montant = x.Montant, serveur = x.ServeurNom })
        }, Json);

        // Each value is a JSON string serialized with the Web defaults of System.Text.Json.
        return docs;
    }
}
