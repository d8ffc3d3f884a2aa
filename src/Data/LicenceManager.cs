/*
 * Tracks one expiry date for this install and keeps it in two places: a single-row Licence table
 * in SQLite, reached through DatabaseHelper, and a mirror copy in MAUI Preferences.
 * GetJoursRestants reads the table. When the table is empty it starts a trial or restores the date
 * from Preferences, and when a row exists it refreshes the mirror. EstExpire and
 * InitialiserLicence build on it. VerifierEtConsommerCle turns a key into a day count and records
 * the key in Preferences, and AjouterAbonnement pushes the expiry date forward. Every table write
 * goes through EnregistrerDateEnBase, which replaces the whole table with one row.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BeltaZo.Data
{
    /// <summary>
    /// Service de gestion des licences logicielles et de l'identifiant matériel (Machine-ID).
    /// </summary>
    public static class LicenceManager
    {
        /// <summary>
        /// Trial length in days, used on first launch and by the admin reset.
        /// </summary>
        private const int JOURS_ESSAI_INITIAL = 15;
        private const string PREF_ESSAI_UTILISE = "BeltaZo_TrialUsed_v1";
        private const string PREF_DATE_EXP = "BeltaZo_ExpDate_v1";
        /// <summary>
        /// Consumed keys are kept in one string, with each key wrapped in pipes, e.g.
        /// "|DGT-A1-XXXX|".
        /// </summary>
        private const string PREF_CLES_UTILISEES = "BeltaZo_UsedKeys_v1";
public static void InitialiserLicence()
        {
            InitialiserTableLicence();
            GetJoursRestants();
        }

        /// <summary>
        /// Only a negative count means expired, so the expiry day itself still counts as valid. A
        /// date one day before today gives -1 and returns true. Because GetJoursRestants returns 0
        /// on any exception, an error reads as not expired.
        /// </summary>
        public static bool EstExpire()
        {
            return GetJoursRestants() < 0;
        }

        /// <summary>
        /// Can run on every access: CREATE IF NOT EXISTS and the column additions leave an existing
        /// table and its data unchanged.
        /// </summary>
        public static void InitialiserTableLicence()
        {
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();

            string sqlCreate = @"CREATE TABLE IF NOT EXISTS Licence (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MachineId TEXT,
                DateExpiration TEXT,
                DerniereVerification TEXT);";
            using (var cmd = new SqliteCommand(sqlCreate, conn)) { cmd.ExecuteNonQuery(); }

            // Migration colonnes
            AjouterColonneSiAbsente(conn, "Licence", "MachineId", "TEXT");
            AjouterColonneSiAbsente(conn, "Licence", "DateExpiration", "TEXT");
            AjouterColonneSiAbsente(conn, "Licence", "DerniereVerification", "TEXT");
        }

        /// <summary>
        /// ALTER TABLE throws when the column already exists. The empty catch swallows that error
        /// and any other, so this behaves as add-if-missing. Table, column and type are inserted
        /// into the SQL text directly rather than as parameters.
        /// </summary>
        private static void AjouterColonneSiAbsente(SqliteConnection conn, string table, string col, string type)
        {
            try
            {
                using var cmd = new SqliteCommand($"ALTER TABLE {table} ADD COLUMN {col} {type};", conn);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// The id is computed once and then cached in Preferences, so later changes to the device
        /// name or model do not change it. It is "DTI-" followed by the first 8 hex digits of a
        /// SHA-256 of the device fields.
        /// </summary>
        public static string GetMachineId()
        {
            string id = Preferences.Default.Get("BeltaZo_MachineId", string.Empty);
            if (!string.IsNullOrEmpty(id)) return id;

            // Signature matérielle du PC (Fabricant + Modèle + Nom de la machine + Système)
            string hardware = $"{DeviceInfo.Current.Manufacturer}-{DeviceInfo.Current.Model}-{DeviceInfo.Current.Name}-{DeviceInfo.Current.Platform}";
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardware));
            id = "DTI-" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 8).ToUpperInvariant(); // Identifiant court de 12 caractères (ex: DTI-AB12CD34)
            Preferences.Default.Set("BeltaZo_MachineId", id);
            return id;
        }

        public static int GetJoursRestants()
        {
            // Any exception during table setup, the read or the writes makes the method return 0
            // days.
            try
            {
                InitialiserTableLicence();
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();

                using var cmd = new SqliteCommand("SELECT DateExpiration FROM Licence LIMIT 1;", conn);
                object? result = cmd.ExecuteScalar();

                // No usable row. Preferences decide whether this is a first launch or a table that
                // has been emptied since the trial started.
                if (result == null || result == DBNull.Value || string.IsNullOrWhiteSpace(result.ToString()))
                {
                    // Base de données vide. S'agit-il d'un premier démarrage ou d'une tentative de purge ?
                    bool essaiDejaUtilise = Preferences.Default.Get(PREF_ESSAI_UTILISE, false);
                    string dateSauvegarde = Preferences.Default.Get(PREF_DATE_EXP, string.Empty);

                    string expStr;
                    // A new trial starts when either the flag or the saved date is missing, so
                    // both must be present for a restore.
                    if (!essaiDejaUtilise || string.IsNullOrEmpty(dateSauvegarde))
                    {
                        // Véritable premier démarrage : on applique 15 jours
                        expStr = DateTime.Today.AddDays(JOURS_ESSAI_INITIAL).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        Preferences.Default.Set(PREF_ESSAI_UTILISE, true);
                        Preferences.Default.Set(PREF_DATE_EXP, expStr);
                    }
                    else
                    {
                        // L'essai a déjà été utilisé, mais la base a été purgée : restauration depuis la date sauvegardée dans les préférences
                        expStr = dateSauvegarde;
                    }

                    // Writes the chosen date back, so the next call takes the normal branch below.
                    EnregistrerDateEnBase(conn, expStr);
                    return CalculerJours(expStr);
                }

                // Copies the table value into Preferences, so that if the table is later emptied
                // this date is restored instead of a fresh trial.
                string finalExpStr = result.ToString() ?? string.Empty;
                Preferences.Default.Set(PREF_ESSAI_UTILISE, true);
                Preferences.Default.Set(PREF_DATE_EXP, finalExpStr);
                return CalculerJours(finalExpStr);
            }
            catch { return 0; }
        }

        private static int CalculerJours(string dateStr)
        {
            // Tries the exact yyyy-MM-dd format first, then falls back to a culture-dependent
            // parse. An expiry three days after today returns 3. An unparsable string returns 0.
            if (DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) || DateTime.TryParse(dateStr, out date))
            {
                return (date.Date - DateTime.Today).Days;
            }
            return 0;
        }

        private static void EnregistrerDateEnBase(SqliteConnection conn, string expStr)
        {
            string now = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Delete followed by insert keeps the table at one row. The LIMIT 1 reads elsewhere
            // depend on that.
            using (var delCmd = new SqliteCommand("DELETE FROM Licence;", conn)) { delCmd.ExecuteNonQuery(); }
            using var insCmd = new SqliteCommand("INSERT INTO Licence (MachineId, DateExpiration, DerniereVerification) VALUES (@mid, @exp, @now);", conn);
            insCmd.Parameters.AddWithValue("@mid", GetMachineId());
            insCmd.Parameters.AddWithValue("@exp", expStr);
            insCmd.Parameters.AddWithValue("@now", now);
            insCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Valide une clé d'activation commerciale et prolonge l'abonnement.
        /// Format attendu : DGT-XXXX-YYYY ou contenant le code d'usage unique.
        /// </summary>
        public static bool VerifierEtConsommerCle(string cle, out int joursAjoutes, out string messageErreur)
        {
            joursAjoutes = 0;
            messageErreur = string.Empty;

            string cleTrim = cle.Trim().ToUpperInvariant();
            // Only the prefix and a minimum length of 10 are checked here. "DGT-M1-XXXX" has 11
            // characters and passes.
            if (!cleTrim.StartsWith("DGT-") || cleTrim.Length < 10)
            {
                messageErreur = "Format de clé invalide. La clé doit commencer par DGT- (ex: DGT-M1-XXXX).";
                return false;
            }

            // Anti-réutilisation : historique des clés déjà consommées
            string suffixe = cleTrim;
            string historyKeys = Preferences.Default.Get(PREF_CLES_UTILISEES, string.Empty);
            // The surrounding pipes make the match cover a whole stored key, not part of a longer
            // one.
            if (historyKeys.Contains($"|{suffixe}|"))
            {
                messageErreur = "Cette clé a déjà été utilisée sur cet appareil.";
                return false;
            }

            // Déduction de la durée : "365", "AN" ou "A1" (an), "90" ou "M3" (trimestre), sinon 30 jours
            if (cleTrim.Contains("365") || cleTrim.Contains("AN") || cleTrim.StartsWith("DGT-A1-"))
                joursAjoutes = 365;
            else if (cleTrim.Contains("90") || cleTrim.StartsWith("DGT-M3-"))
                joursAjoutes = 90;
            else
                joursAjoutes = 30;

            // The key is marked as consumed here, but this method does not change the expiry date.
            Preferences.Default.Set(PREF_CLES_UTILISEES, historyKeys + $"|{suffixe}|");
            return true;
        }

        /// <summary>
        /// Étend l'abonnement actif du nombre de jours indiqué.
        /// </summary>
        public static void AjouterAbonnement(int joursAjoutes)
        {
            InitialiserTableLicence();
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();

            // The extension starts from the later of today and the current expiry date. With 10
            // days left, adding 30 gives an expiry 40 days from today. With an already passed
            // date, it gives an expiry 30 days from today.
            DateTime baseDate = DateTime.Today;
            using (var cmd = new SqliteCommand("SELECT DateExpiration FROM Licence LIMIT 1;", conn))
            {
                object? res = cmd.ExecuteScalar();
                // Both parse paths require a non-null value. A missing or unparsable value leaves
                // baseDate at today.
                if (res != null && res != DBNull.Value && DateTime.TryParseExact(res.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exDate) 
                    || (res != null && res != DBNull.Value && DateTime.TryParse(res.ToString(), out exDate)))
                {
                    if (exDate.Date > DateTime.Today)
                        baseDate = exDate.Date;
                }
            }

            string nouvelleExp = baseDate.AddDays(joursAjoutes).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            EnregistrerDateEnBase(conn, nouvelleExp);

            // Mise à jour des préférences anti-reset
            Preferences.Default.Set(PREF_ESSAI_UTILISE, true);
            // Keeps the Preferences mirror equal to the new table value, so a later emptying of
            // the table restores this date.
            Preferences.Default.Set(PREF_DATE_EXP, nouvelleExp);
        }

        /// <summary>
        /// Remet l'essai par défaut à 15 Jours à partir d'aujourd'hui.
        /// Méthode dédiée à l'interface Admin pour re-test.
        /// </summary>
        public static void ForcerEssai15JoursAdmin()
        {
            InitialiserTableLicence();
            string nouvelleExp = DateTime.Today.AddDays(JOURS_ESSAI_INITIAL).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Preferences.Default.Set(PREF_ESSAI_UTILISE, true);
            Preferences.Default.Set(PREF_DATE_EXP, nouvelleExp);

            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            // Replaces the row outright, so any remaining paid time is dropped along with the old
            // date.
            EnregistrerDateEnBase(conn, nouvelleExp);
        }
    }
}
