/*
 * Creates and upgrades the local SQLite file that holds products, purchases, purchase lines,
 * sales, daily summaries and monthly archives. GetDatabasePath puts the file under the app data
 * folder, GetConnection wraps that path in a new unopened connection, and InitializeDatabase opens
 * one connection and runs every table step on it in turn. Each table is made with CREATE TABLE IF
 * NOT EXISTS, then VerifierEtAjouterColonne adds any listed column the existing table lacks. That
 * way a file made with an older layout gains the new columns while keeping its rows. Running the
 * setup again on an up-to-date file changes nothing.
 */
using System;
using System.Text;
using Microsoft.Data.Sqlite;
using System.IO;
using Microsoft.Maui.Storage; // Nécessaire pour FileSystem.AppDataDirectory

namespace BeltaZo.Data
{
    /// <summary>
    /// Holds no state: every method works from the same fixed file path, and the tables exist only
    /// once InitializeDatabase has run on that file.
    /// </summary>
    public static class DatabaseHelper
    {
        // 1. Le chemin de la base de données
        private static string GetDatabasePath()
        {
            // AppDataDirectory is per-app storage kept between runs, so the same file is found at
            // each start.
            string folderPath = FileSystem.AppDataDirectory;
            // Utilisation du bon nom de fichier choisi pour beltazo
            return Path.Combine(folderPath, "beltazo.db3");
        }

        // 2. Méthode pour obtenir la connexion SQLite
        public static SqliteConnection GetConnection()
        {
            // Only the file path is set, so the provider's defaults apply; with them, opening
            // creates the file if it does not exist yet, which is how the first start gets an
            // empty database.
            string connectionString = $"Data Source={GetDatabasePath()}";
            // The connection is returned closed; the caller opens it and must dispose it, as
            // InitializeDatabase does with using.
            return new SqliteConnection(connectionString);
        }

        // 3. Méthode pour créer les tables au démarrage
        public static void InitializeDatabase()
        {
            // One connection serves every step below and is disposed when the method returns.
            using var connection = GetConnection();
            connection.Open();

            // Création de la table Produits
            string createProduitsTable = @"
                    CREATE TABLE IF NOT EXISTS Produits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        PrixVente DECIMAL,
                        PrixAchat DECIMAL,
                        PrixAchatCasier DECIMAL,
                        TypeCasier INTEGER,
                        StockInitial DECIMAL,
                        StockActuel DECIMAL,
                        DateModification TEXT,
                        EstSynchronise INTEGER,
                        EstSupprime INTEGER DEFAULT 0
                    );";
            // IF NOT EXISTS makes this a no-op on a file that already has Produits, so the columns
            // declared above only reach new files; the checks that follow cover older tables.
            using (var cmd = new SqliteCommand(createProduitsTable, connection))
            {
                cmd.ExecuteNonQuery();
            }
            // These run after the CREATE because the check reads the table's current layout; for a
            // table just created, all six columns already exist and nothing is altered. Columns
            // added to an older table hold NULL in the rows it already had.
            VerifierEtAjouterColonne(connection, "Produits", "PrixAchat", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Produits", "PrixVente", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Produits", "PrixAchatCasier", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Produits", "TypeCasier", "INTEGER");
            VerifierEtAjouterColonne(connection, "Produits", "StockInitial", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Produits", "StockActuel", "DECIMAL");
            // Création de la table Achats (Approvisionnements)
            string createAchatsTable = @"
                    CREATE TABLE IF NOT EXISTS Achats (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateAchat TEXT,
                        MontantTotal DECIMAL
                    );";
            using (var cmd = new SqliteCommand(createAchatsTable, connection))
            {
                cmd.ExecuteNonQuery();
            }
            // Fournisseur and Acheteur are not in the CREATE, so on every file they come from
            // these ALTER checks the first time this runs.
            VerifierEtAjouterColonne(connection, "Achats", "Fournisseur", "TEXT");
            VerifierEtAjouterColonne(connection, "Achats", "Acheteur", "TEXT");

            // Table détaillée pour calculer la valeur financière immobilisée au stock
            string createAchatsDetailsTable = @"
                    CREATE TABLE IF NOT EXISTS AchatsDetails (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        AchatId INTEGER,
                        ProduitNom TEXT,
                        Quantite INTEGER,
                        PrixUnitaire DECIMAL,
                        MontantLigne DECIMAL
                    );";
            // AchatsDetails gets no column checks, so any column added to its CREATE text would
            // reach only files that do not have the table yet.
            using (var cmd = new SqliteCommand(createAchatsDetailsTable, connection))
            {
                cmd.ExecuteNonQuery();
            }

            // Création de la table Ventes
            string createVentesTable = @"
                    CREATE TABLE IF NOT EXISTS Ventes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateVente TEXT,
                        MontantTotal DECIMAL
                    );";
            using (var cmd = new SqliteCommand(createVentesTable, connection))
            {
                cmd.ExecuteNonQuery();
            }
            // Ventes is created with three columns; product, amount and sync columns all come from
            // these checks and are appended to the end of the table in this order.
            VerifierEtAjouterColonne(connection, "Ventes", "ProduitId", "INTEGER");
            VerifierEtAjouterColonne(connection, "Ventes", "QuantiteVendue", "INTEGER");
            VerifierEtAjouterColonne(connection, "Ventes", "PrixVente", "DECIMAL");

            // NOUVELLES COLONNES DES LOGIQUES DE PILOTAGE
            VerifierEtAjouterColonne(connection, "Ventes", "Capital", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Ventes", "Benefice", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Ventes", "Ecart", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Ventes", "MontantVerse", "DECIMAL");
            VerifierEtAjouterColonne(connection, "Ventes", "DateModification", "TEXT");

            // --- LE PIÈGE DE LA SYNCHRONISATION (L'ALTER TABLE) ---
            VerifierEtAjouterColonne(connection, "Ventes", "EstSynchronise", "INTEGER");
            VerifierEtAjouterColonne(connection, "Ventes", "EstSupprime", "INTEGER");

            // CRÉATION DE LA TABLE PIVOT DES BILANS (Cette commande est sûre)
            // Création de la table des Bilans Journaliers (Cycle Master)
            string createBilansTable = @"
                    CREATE TABLE IF NOT EXISTS BilansJournee (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateBilan TEXT,
                        VenteTotale DECIMAL,
                        Capital DECIMAL,
                        Benefice DECIMAL,
                        SommeRecue DECIMAL,
                        Ecart DECIMAL,
                        StatutCaisse TEXT
                    );";
            using (var cmd = new SqliteCommand(createBilansTable, connection))
            {
                cmd.ExecuteNonQuery();
            }

            // Vérification pour l'état de clôture de la caisse
            VerifierEtAjouterColonne(connection, "BilansJournee", "StatutCaisse", "TEXT");
            VerifierEtAjouterColonne(connection, "BilansJournee", "Responsable", "TEXT");

            // Table des bilans mensuels forcés pour archivage pérenne 5 ans
            string createBilansMensuelsTable = @"
                    CREATE TABLE IF NOT EXISTS BilansMensuelsArchive (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CleTri TEXT UNIQUE,
                        MoisAnnee TEXT,
                        ChiffreAffaires DECIMAL,
                        TotalAchats DECIMAL,
                        TotalCapital DECIMAL,
                        TotalBenefice DECIMAL,
                        DateCloture TEXT
                    );";
            // CleTri is UNIQUE, so SQLite rejects a second archive row with the same key.
            using (var cmd = new SqliteCommand(createBilansMensuelsTable, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        // Méthode utilitaire ultra-puissante pour scanner dynamiquement les colonnes
        private static void VerifierEtAjouterColonne(SqliteConnection conn, string nomTable, string nomColonne, string typeColonne)
        {
            try
            {
                bool colonneExiste = false;

                // Commande système SQLite qui liste les colonnes actuelles d'une table
                using (var cmdPragma = new SqliteCommand($"PRAGMA table_info({nomTable});", conn))
                using (var reader = cmdPragma.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // L'index 1 correspond au "Nom" de la colonne dans Sqlite
                        string nomActuel = reader.GetString(1);
                        // Case-insensitive because SQLite treats column names that way: with an
                        // existing column prixvente, a check for PrixVente matches and no ALTER
                        // runs.
                        if (nomActuel.Equals(nomColonne, StringComparison.OrdinalIgnoreCase))
                        {
                            colonneExiste = true;
                            break;
                        }
                    }
                }

                // Si elle n'est pas trouvée, ON L'AJOUTE À CHAUD SANS CRASHER
                if (!colonneExiste)
                {
                    // SQLite appends the column at the end of the table and keeps typeColonne as
                    // its declared type; DECIMAL gets numeric affinity.
                    using var cmdAlter = new SqliteCommand($"ALTER TABLE {nomTable} ADD COLUMN {nomColonne} {typeColonne};", conn);
                    cmdAlter.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
