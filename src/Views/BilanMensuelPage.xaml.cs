/*
 * Builds a month-by-month financial summary page and lets the user freeze a month into an archive
 * table. Each time the page appears, the totals are rebuilt in one dictionary keyed by "yyyy-MM".
 * Archived months load first and are flagged closed, so the later passes over daily reports,
 * cash-activity totals and purchases only add into months that are still open. The dictionary
 * values are then copied, newest first, into the bound collection. Closing a month inserts its
 * current totals into the archive and reloads, and consulting a month opens a detail page for that
 * entry.
 */
using BeltaZo.Data;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using System.Globalization;

namespace BeltaZo.Views;

public partial class BilanMensuelPage : ContentPage
{
    /// <summary>
    /// Bound to the list view in the constructor; it is cleared and refilled on every reload rather
    /// than replaced, so the binding stays valid.
    /// </summary>
    public ObservableCollection<BilanMensuelModel> ListeBilanMensuel { get; set; } = new ObservableCollection<BilanMensuelModel>();
    /// <summary>
    /// Working map from "yyyy-MM" to the month being accumulated; it is shared by every loading
    /// pass and reset at the start of each load.
    /// </summary>
    private Dictionary<string, BilanMensuelModel> _dictionnaireStats = new Dictionary<string, BilanMensuelModel>();

    public BilanMensuelPage()
    {
        InitializeComponent();
        // Binds the list once; later loads only change the collection's contents.
        listeBilanMensuel.ItemsSource = ListeBilanMensuel;
    }

    /// <summary>
    /// Recomputes on every appearance, so data entered on other pages is reflected when the user
    /// comes back.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        CalculerEtChargerBilansMensuels();
    }

    private void CalculerEtChargerBilansMensuels()
    {
        // Both containers must be emptied first, or a second appearance would add the same amounts
        // again.
        ListeBilanMensuel.Clear();
        _dictionnaireStats.Clear();

        // The French culture is only used to produce month names for newly created entries.
        var culture = new CultureInfo("fr-FR");

        try
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // 1. Charger d'abord les mois déjà clôturés (Priorité maximale pour ne pas les calculer en direct)
                string sqlArchives = "SELECT CleTri, MoisAnnee, ChiffreAffaires, TotalAchats, TotalCapital, TotalBenefice FROM BilansMensuelsArchive";
                using (var cmdA = new SqliteCommand(sqlArchives, conn))
                using (var rA = cmdA.ExecuteReader())
                {
                    while (rA.Read())
                    {
                        string cle = rA.GetString(0);
                        // Archived figures are taken as stored and marked EstCloture; if two
                        // archive rows share a key, the indexer keeps the last one read.
                        _dictionnaireStats[cle] = new BilanMensuelModel
                        {
                            CleTri = cle,
                            MoisAnnee = rA.GetString(1),
                            ChiffreAffaires = rA.GetDecimal(2),
                            TotalAchats = rA.GetDecimal(3),
                            TotalCapital = rA.GetDecimal(4),
                            TotalBenefice = rA.GetDecimal(5),
                            EstCloture = true
                        };
                    }
                }

                // Assurer la colonne StatutCaisse
                try { using var cmdAlter = new SqliteCommand("ALTER TABLE BilansJournee ADD COLUMN StatutCaisse TEXT;", conn); cmdAlter.ExecuteNonQuery(); }catch { }

                // 2. Charger les bilans de journée avec vérification du début par StartsWith
                string sqlJours = "SELECT DateBilan, VenteTotale, Capital, Benefice, StatutCaisse FROM BilansJournee";
                // Daily reports are summed into their month unless that month is archived.
                using (var cmd = new SqliteCommand(sqlJours, conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // A null date becomes an empty string, which fails TryParse below, so that
                        // row is skipped.
                        string dateStr = r.IsDBNull(0) ? "" : r.GetString(0);
                        string statut = r.IsDBNull(4) ? "" : r.GetString(4);

                        // Exclure uniquement les inventaires de contrôle
                        if (statut.StartsWith("Inventaire de contrôle")) continue;

                        // Parsing follows the device's current culture, so a stored date that does
                        // not match it is silently ignored.
                        if (DateTime.TryParse(dateStr, out DateTime dt))
                        {
                            // Month is zero-padded, e.g. month 3 gives "-03", matching the archive
                            // keys and keeping string order chronological.
                            string key = $"{dt.Year}-{dt.Month:D2}";

                            // N'ajoute les ventes direct que si le mois n'est pas clôturé
                            if (!_dictionnaireStats.ContainsKey(key) || !_dictionnaireStats[key].EstCloture)
                            {
                                // A month seen for the first time starts at zero totals with its
                                // display name.
                                if (!_dictionnaireStats.ContainsKey(key))
                                {
                                    _dictionnaireStats[key] = CreerNouveauMois(key, dt, culture);
                                }

                                // Null amounts count as zero, so a partial row still contributes
                                // its other columns.
                                _dictionnaireStats[key].ChiffreAffaires += r.IsDBNull(1) ? 0 : r.GetDecimal(1);
                                _dictionnaireStats[key].TotalCapital += r.IsDBNull(2) ? 0 : r.GetDecimal(2);
                                _dictionnaireStats[key].TotalBenefice += r.IsDBNull(3) ? 0 : r.GetDecimal(3);
                            }
                        }
                    }
                }

                // 2b. Activité (Entrées/Sorties) historique : totaux par mois
                try
                {
                    // Cash-activity totals arrive keyed by month text; any failure here is caught
                    // below so the rest of the summary still loads.
                    var totauxActiviteParMois = BeltaZo.Services.CaisseService.TotauxParMois();
                    foreach (var kv in totauxActiviteParMois)
                    {
                        // Appending "-01" lets an exact "yyyy-MM-dd" parse validate the key; keys
                        // that are not year-month are skipped.
                        if (!DateTime.TryParseExact(kv.Key + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtA))
                            continue;
                        string key = $"{dtA.Year}-{dtA.Month:D2}";
                        if (!_dictionnaireStats.ContainsKey(key) || !_dictionnaireStats[key].EstCloture)
                        {
                            if (!_dictionnaireStats.ContainsKey(key))
                                _dictionnaireStats[key] = CreerNouveauMois(key, dtA, culture);
                            _dictionnaireStats[key].ChiffreAffaires += kv.Value.VenteTotale;
                            _dictionnaireStats[key].TotalCapital += kv.Value.Capital;
                            // Profit is derived rather than read, e.g. sales of 500 against
                            // capital of 300 add 200 to TotalBenefice.
                            _dictionnaireStats[key].TotalBenefice += kv.Value.VenteTotale - kv.Value.Capital;
                        }
                    }
                }
                catch (Exception)
                {
                    // Journal activité absent : on l'ignore
                }

                // 3. Charger les achats globaux pour chaque mois concerné
                string sqlAchats = "SELECT DateAchat, MontantTotal FROM Achats";
                // Purchases only feed TotalAchats; they do not reduce the profit figure.
                using (var cmdAch = new SqliteCommand(sqlAchats, conn))
                using (var rAch = cmdAch.ExecuteReader())
                {
                    while (rAch.Read())
                    {
                        string dateStr = rAch.IsDBNull(0) ? "" : rAch.GetString(0);
                        // Only the first ten characters are kept, so a date followed by a time
                        // still parses under the exact "dd/MM/yyyy" format.
                        string textDate = dateStr.Length >= 10 ? dateStr.Substring(0, 10) : dateStr;

                        if (DateTime.TryParseExact(textDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtAch))
                        {
                            string key = $"{dtAch.Year}-{dtAch.Month:D2}";

                            if (!_dictionnaireStats.ContainsKey(key) || !_dictionnaireStats[key].EstCloture)
                            {
                                if (!_dictionnaireStats.ContainsKey(key))
                                {
                                    _dictionnaireStats[key] = CreerNouveauMois(key, dtAch, culture);
                                }
                                _dictionnaireStats[key].TotalAchats += rAch.IsDBNull(1) ? 0 : rAch.GetDecimal(1);
                            }
                        }
                    }
                }
            }

            // 4. Alimenter la collection finale triée par date décroissante
            foreach (var item in _dictionnaireStats.Values.OrderByDescending(x => x.CleTri))
            {
                // Keys sort as strings, which matches date order because the year comes first and
                // the month is padded: "-10" sorts after "-09".
                ListeBilanMensuel.Add(item);
            }
        }
        catch (Exception ex)
        {
            // En cas d'erreur de lecture SQLite initiale, on intercepte sans crasher et on le dit
            DisplayAlert("Erreur", "Impossible de charger le bilan mensuel : " + ex.Message, "OK");
        }

        // Gestion de l'empty state
        bool hasData = ListeBilanMensuel.Count > 0;
        // Runs even after an error, so a failed load shows the empty-state message instead of a
        // blank list.
        listeBilanMensuel.IsVisible = hasData;
        MessageVide.IsVisible = !hasData;
    }

    /// <summary>
    /// The button's CommandParameter carries the month key; a missing parameter or unknown key does
    /// nothing.
    /// </summary>
    private async void BtnCloturer_Clicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is string cleTri)
        {
            var moisCible = ListeBilanMensuel.FirstOrDefault(m => m.CleTri == cleTri);
            if (moisCible == null) return;

            // Nothing is written unless the user confirms.
            bool confirmer = await DisplayAlert("Clôture", $"Voulez-vous figer et archiver le mois de {moisCible.MoisAnnee} ? \n\nLes futures saisies à cette date ne seront plus comptabilisées dans cette archive.", "Oui, clôturer", "Annuler");
            if (confirmer)
            {
                try
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();

                        // Insertion des chiffres du mois dans la table d'Archives (Sécurisation définitive)
                        string sqlInsert = @"
                                INSERT INTO BilansMensuelsArchive (CleTri, MoisAnnee, ChiffreAffaires, TotalAchats, TotalCapital, TotalBenefice, DateCloture) 
                                VALUES (@CleTri, @MoisAnnee, @CA, @Achats, @Capital, @Benefice, @DateCloture)";

                        // Stores the totals currently shown on the card; later loads use these
                        // stored figures instead of recomputing that month.
                        using var cmd = new SqliteCommand(sqlInsert, conn);
                        cmd.Parameters.AddWithValue("@CleTri", moisCible.CleTri);
                        cmd.Parameters.AddWithValue("@MoisAnnee", moisCible.MoisAnnee);
                        cmd.Parameters.AddWithValue("@CA", moisCible.ChiffreAffaires);
                        cmd.Parameters.AddWithValue("@Achats", moisCible.TotalAchats);
                        cmd.Parameters.AddWithValue("@Capital", moisCible.TotalCapital);
                        cmd.Parameters.AddWithValue("@Benefice", moisCible.TotalBenefice);
                        // Closing time is written as local time in sortable text form.
                        cmd.Parameters.AddWithValue("@DateCloture", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmd.ExecuteNonQuery();
                    }

                    // After success the page reloads so the month now comes from the archive with
                    // EstCloture set.
                    await DisplayAlert("Succès", $"Le mois {moisCible.MoisAnnee} a été clôturé avec succès.", "OK");

                    // On rafraîchit l'affichage dynamique des cartes
                    CalculerEtChargerBilansMensuels();
                }
                catch (Exception ex)
                {
                    // Insert errors, for example a database failure, are reported and the list is
                    // left unchanged.
                    await DisplayAlert("Erreur", $"Impossible de clôturer : {ex.Message}", "OK");
                }
            }
        }
    }

    private async void BtnConsulter_Clicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.CommandParameter is string cleTri)
        {
            var moisCible = ListeBilanMensuel.FirstOrDefault(m => m.CleTri == cleTri);
            if (moisCible != null)
            {
                // The detail page receives the same model instance that is shown in the list.
                await Navigation.PushAsync(new DetailMensuelPage(moisCible));
            }
        }
    }

    /// <summary>
    /// Creates an open month with zero totals; CleTri is the "yyyy-MM" key and MoisAnnee is its
    /// display label.
    /// </summary>
    private BilanMensuelModel CreerNouveauMois(string key, DateTime dt, CultureInfo culture)
    {
        string nomMois = culture.DateTimeFormat.GetMonthName(dt.Month);
        // Assure que le nom du mois commence par une majuscule propre
        nomMois = char.ToUpper(nomMois[0]) + nomMois.Substring(1);

        return new BilanMensuelModel
        {
            CleTri = key,
            MoisAnnee = $"{nomMois} {dt.Year}",
            ChiffreAffaires = 0,
            TotalAchats = 0,
            TotalCapital = 0,
            TotalBenefice = 0,
            EstCloture = false
        };
    }
}
