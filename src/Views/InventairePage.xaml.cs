/*
 * Runs a daily stock count: it loads every product not flagged as deleted, lets the user type the
 * stock still on hand, shows running totals, then writes the result to SQLite in one transaction.
 * ChargerProduits does the loading, puts the page back in daily-report mode and re-enables input,
 * while AppliquerMode relabels the screen for either daily-report or control-count mode. Saving
 * takes two steps: the validate handler locks input and shows the final-save area, then the
 * final-save handler records sales, overwrites product stock, and inserts a summary row with its
 * detail rows. Afterwards it starts a sync and reloads. The _modeControle flag is shared by all
 * these steps and changes the labels, the totals and what gets written.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.ObjectModel;
using BeltaZo.Data;
using BeltaZo.Services;
using Microsoft.Maui.Storage;

namespace BeltaZo.Views;

public partial class InventairePage : ContentPage
{
    /// <summary>
    /// Used as the list source; it is cleared and refilled on each load, so no item survives a
    /// reload.
    /// </summary>
    public ObservableCollection<ProduitInventaireItem> ProduitsInventaire { get; set; } = new();

    /// <summary>
    /// Raises change notification so the XAML bindings for data entry follow it; it becomes false
    /// once the count is validated and true again on edit or reload.
    /// </summary>
    public bool SaisieActive
    {
        get => _saisieActive;
        set { _saisieActive = value; OnPropertyChanged(nameof(SaisieActive)); }
    }
    private bool _saisieActive = true;

    // Modes de la page :
    //  - point du jour (défaut)
    //  - mode bar (les ventes de la caisse sont déjà déduites du stock)
    //  - inventaire de contrôle (on recompte un stock déjà « comptabilisé »,
    //    par ex. tout a été versé). Dans ce cas on MESURE les manquants
    //    (« Pertes ») au lieu de déduire une vente.
    private bool _modeControle;
    /// <summary>
    /// Read from the till service on every load; here it only changes the subtitle text.
    /// </summary>
    private bool _modeBar;

    // Mémorise le responsable qui fait le point, pour ne pas le retaper
    private const string PrefResponsable = "dernier_responsable_point";

    /// <summary>
    /// Making the page its own binding context lets the XAML bind to SaisieActive directly.
    /// </summary>
    public InventairePage()
    {
        InitializeComponent();
        BindingContext = this;
        // The count date defaults to today; the user may pick another day before saving.
        datePickerInventaire.Date = DateTime.Today;
        listeInventaireProduits.ItemsSource = ProduitsInventaire;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The stored name is used only when the field is empty, so a name typed earlier is kept
        // when the page reappears.
        if (string.IsNullOrWhiteSpace(TxtResponsable.Text))
            TxtResponsable.Text = Preferences.Default.Get(PrefResponsable, string.Empty);
        // Reloading on every appearance picks up stock changed elsewhere, but it also drops any
        // counts typed and not yet saved.
        ChargerProduits();
    }

    private void ChargerProduits()
    {
        ProduitsInventaire.Clear();
        SaisieActive = true;

        // Mode bar actif ou non ?
        _modeBar = CaisseService.ModeBarActif();
        // Control mode is always switched off here, so every load starts as a daily report
        // whatever was chosen before.
        _modeControle = false;
        AppliquerMode();

        // On repasse toujours en mode « Valider » au rechargement
        LayoutValidationDefinitive.IsVisible = false;
        BtnValiderPoint.IsVisible = true;

        using (var conn = DatabaseHelper.GetConnection())
        {
            conn.Open();
            // StockInitial holds the stock left by the last save and serves as the theoretical
            // starting quantity for this count.
            string sql = "SELECT Id, Nom, PrixVente, PrixAchatCasier, TypeCasier, StockInitial FROM Produits WHERE EstSupprime = 0 ORDER BY Nom ASC";
            using var cmd = new Microsoft.Data.Sqlite.SqliteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                decimal prixCasier = reader.GetDecimal(3);
                int typeCasier = reader.GetInt32(4);
                // Cost per unit is the case purchase price divided by units per case, e.g. 12000 /
                // 24 = 500; a case size of zero or less gives a cost of 0 instead of dividing by
                // zero.
                decimal prixAchatUnitaire = typeCasier > 0 ? (prixCasier / typeCasier) : 0;

                var item = new ProduitInventaireItem
                {
                    Id = reader.GetInt32(0).ToString(),
                    Nom = reader.GetString(1),
                    PrixVente = reader.GetDecimal(2),
                    PrixAchatUnitaire = prixAchatUnitaire,
                    StockInitial = reader.GetDecimal(5),
                    StockPhysiqueSaisi = null
                };
                // Any change on any item recomputes the provisional totals over the whole list, so
                // typing one count updates every tile.
                item.PropertyChanged += (s, e) => CalculerTableauBordProvisoire();
                ProduitsInventaire.Add(item);
            }
        }

        // An empty catalogue hides the list, the summary panel and the buttons, and shows the
        // empty message instead.
        bool vide = ProduitsInventaire.Count == 0;
        MessageVide.IsVisible = vide;
        listeInventaireProduits.IsVisible = !vide;
        PanneauBilan.IsVisible = !vide;
        LayoutBoutons.IsVisible = !vide;
        // Clears the totals and the amount received, so an amount typed before a reload is lost.
        ResetTableauBord();
    }

    // ---------------------------------------------------------------- MODES
    private void AppliquerMode()
    {
        // Everything here depends only on _modeControle and _modeBar, so it can run again whenever
        // the flag flips; in control mode the sold column becomes missing units and sales become
        // losses.
        LblTitrePage.Text = _modeControle ? "Inventaire de contrôle" : "Point du jour";
        LblSousTitre.Text = _modeBar
            ? "Les ventes de la caisse sont déjà déduites du stock. Comptez ce qui reste : le reste vendu (hors caisse) se calcule tout seul."
            : "Comptez ce qui reste : les ventes se calculent toutes seules.";

        LblColVendus.Text = _modeControle ? "Manquants" : "Vendus";
        LblColMontant.Text = _modeControle ? "Valeur" : "Montant";
        LblTuileVentes.Text = _modeControle ? "Pertes" : "Ventes";
        LblTuileCapital.Text = _modeControle ? "Coût d'achat" : "Capital";

        // En contrôle, bénéfice / versé / écart n'ont pas de sens : on les masque
        TuileBenefice.IsVisible = !_modeControle;
        TuileVerse.IsVisible = !_modeControle;
        TuileEcart.IsVisible = !_modeControle;

        // Tableau : 5 colonnes en mode normal, 2 en mode contrôle
        GrilleTableau.ColumnDefinitions.Clear();
        // Columns are cleared and rebuilt with equal star widths on each call, so toggling never
        // piles up extra columns.
        int nbCols = _modeControle ? 2 : 5;
        for (int i = 0; i < nbCols; i++)
            GrilleTableau.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        BtnValiderPoint.Text = _modeControle
            ? "1. Valider l'inventaire de contrôle"
            : "1. Valider l'inventaire et faire le point";
    }

    /// <summary>
    /// Sets the tiles back to zero and the gap back to a dash in red, the same colour used for a
    /// negative gap.
    /// </summary>
    private void ResetTableauBord()
    {
        LblVenteTotale.Text = "0 FCFA";
        LblCapital.Text = "0 FCFA";
        LblBenefice.Text = "0 FCFA";
        TxtSommeRecue.Text = string.Empty;
        LblEcart.Text = "-";
        LblEcart.TextColor = Color.FromArgb("#DC2626");
    }

    private void CalculerTableauBordProvisoire()
    {
        // Sums over every item, whether or not a count was typed; cost is sold quantity times unit
        // cost, and profit is sales minus that cost.
        decimal totalV = 0, totalC = 0;
        foreach (var p in ProduitsInventaire)
        {
            totalV += p.MontantVenduAuto;
            totalC += p.QuantiteVendueAuto * p.PrixAchatUnitaire;
        }
        decimal benef = totalV - totalC;
        // N0 shows no decimals and uses the current culture's group separator.
        LblVenteTotale.Text = $"{totalV:N0} FCFA";
        LblCapital.Text = $"{totalC:N0} FCFA";
        LblBenefice.Text = $"{benef:N0} FCFA";
    }

    // ==============================================
    // VALIDER LE POINT
    // - Mode normal     : on exige le montant reçu, on calcule l'écart
    // - Mode contrôle   : pas de montant, on passe directement en contrôle final
    // ==============================================
    private async void BtnValiderPoint_Click(object sender, EventArgs e)
    {
        // In control mode no amount is asked for: input is locked and the final-save area is shown
        // straight away.
        if (_modeControle)
        {
            SaisieActive = false;
            BtnValiderPoint.IsVisible = false;
            LayoutValidationDefinitive.IsVisible = true;
            return;
        }

        // A dot is turned into a comma before parsing with the current culture, so "15000.5" is
        // read as "15000,5".
        if (string.IsNullOrWhiteSpace(TxtSommeRecue.Text)
            || !decimal.TryParse(TxtSommeRecue.Text.Replace(".", ","), out decimal sommeRecue))
        {
            await DisplayAlert("Attention", "Veuillez entrer le montant versé dans le tableau de bord pour calculer l'écart.", "OK");
            return;
        }

        decimal totalVenduCalcule = 0;
        // Unlike the provisional totals, only items with a typed count feed the expected total
        // here.
        foreach (var p in ProduitsInventaire)
        {
            if (!string.IsNullOrWhiteSpace(p.StockPhysiqueSaisi))
                totalVenduCalcule += p.MontantVenduAuto;
        }

        // Gap is the amount received minus expected sales, e.g. 50000 received against 52000 gives
        // -2000, shown in red; zero or a surplus shows in green, a surplus with an explicit plus
        // sign.
        decimal ecart = sommeRecue - totalVenduCalcule;
        if (ecart == 0)
        {
            LblEcart.Text = "0 FCFA";
            LblEcart.TextColor = Color.FromArgb("#16A34A");
        }
        else if (ecart > 0)
        {
            LblEcart.Text = $"+{ecart:N0} FCFA";
            LblEcart.TextColor = Color.FromArgb("#16A34A");
        }
        else
        {
            LblEcart.Text = $"{ecart:N0} FCFA";
            LblEcart.TextColor = Color.FromArgb("#DC2626");
        }

        // Locking input keeps counts from changing between the gap check and the final save; the
        // Modifier handler reverses these three steps.
        SaisieActive = false;
        BtnValiderPoint.IsVisible = false;
        LayoutValidationDefinitive.IsVisible = true;
    }

    private void BtnModeControle_Click(object sender, EventArgs e)
    {
        // Flipping the mode only relabels the page; counts already typed stay, and the provisional
        // totals are not recomputed.
        _modeControle = !_modeControle;
        AppliquerMode();
    }

    private void BtnModifier_Click(object sender, EventArgs e)
    {
        // Re-enables input and returns to the validate step; the gap label keeps its last value
        // until the next validation.
        SaisieActive = true;
        LayoutValidationDefinitive.IsVisible = false;
        BtnValiderPoint.IsVisible = true;
    }

    // ==============================================
    // ENREGISTRER DÉFINITIVEMENT
    //  SQL : Ventes + Stock + Persistance de l'historique + Sync
    // ==============================================
    private async void BtnEnregistrerDefinitif_Click(object sender, EventArgs e)
    {
        // A non-blank responsible name is required before anything is written; it is stored in the
        // preferences so the next load can fill it in.
        string responsable = (TxtResponsable.Text ?? string.Empty).Trim();
        if (responsable.Length == 0)
        {
            await DisplayAlert("Responsable", "Indiquez le nom du responsable ou du caissier qui fait le point.", "OK");
            TxtResponsable.Focus();
            return;
        }

        // On retient le nom pour les prochains points de la journée
        Preferences.Default.Set(PrefResponsable, responsable);

        int produitsTraites = 0;
        decimal ventesSoldeesCeJour = 0;
        decimal capitalCeJour = 0;

        // The picker date is nullable; an empty picker falls back to today.
        DateTime dateChoisie = datePickerInventaire.Date ?? DateTime.Today;
        // The chosen day is combined with the current clock time, so several saves on the same day
        // keep distinct, ordered timestamps.
        string dateEnregistrement = new DateTime(dateChoisie.Year, dateChoisie.Month, dateChoisie.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second)
                                    .ToString("yyyy-MM-dd HH:mm:ss");

        decimal sommeRecueFinale = 0;
        // In control mode the short-circuit skips the parse, so the amount received stays 0.
        if (!_modeControle && !decimal.TryParse((TxtSommeRecue.Text ?? string.Empty).Replace(".", ","), out sommeRecueFinale))
        {
            await DisplayAlert("Erreur", "Montant versé invalide.", "OK");
            return;
        }

        using (var conn = DatabaseHelper.GetConnection())
        {
            conn.Open();

            // -----------------------------------------
            // 0. S'assurer que la table des lignes détail existe
            //    (ainsi que la colonne statut sur les bilans)
            // -----------------------------------------
            using (var cmdCreate = new Microsoft.Data.Sqlite.SqliteCommand(@"CREATE TABLE IF NOT EXISTS LignesBilanJournee (
                                                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                BilanId INTEGER,
                                                NomProduit TEXT,
                                                QuantiteVendue DECIMAL,
                                                MontantVendu DECIMAL,
                                                StockRestant DECIMAL
                                            );", conn))
            {
                // Runs outside the transaction, so the detail table exists before any row is
                // written into it.
                cmdCreate.ExecuteNonQuery();
            }

            try
            {
                // Adding the column fails when it already exists; the catch ignores any exception
                // here so the save can go on.
                using var cmdCol = new Microsoft.Data.Sqlite.SqliteCommand("ALTER TABLE BilansJournee ADD COLUMN StatutCaisse TEXT;", conn);
                cmdCol.ExecuteNonQuery();
            }
            catch { /* colonne déjà présente */ }

            // Every command below is given this transaction, so a rollback at any point undoes
            // sales, stock updates and summary rows together.
            using var transaction = conn.BeginTransaction();

            try
            {
                foreach (var item in ProduitsInventaire)
                {
                    // Blank or unparseable counts are skipped and that product is left untouched;
                    // a dot becomes a comma and French number rules apply, so "12.5" reads as
                    // 12.5.
                    if (!string.IsNullOrWhiteSpace(item.StockPhysiqueSaisi) && decimal.TryParse(item.StockPhysiqueSaisi.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out decimal stockRestant))
                    {
                        // In daily mode, a count above the theoretical stock aborts the whole save
                        // and rolls back the rows already written for earlier products; control
                        // mode accepts such a count.
                        if (!_modeControle && stockRestant > item.StockInitial)
                        {
                            await DisplayAlert("Erreur",
                                $"Le stock restant pour {item.Nom} ne peut pas être supérieur au stock théorique ({item.StockInitial}).",
                                "OK");
                            transaction.Rollback();
                            return;
                        }

                        decimal qteVendue = item.QuantiteVendueAuto;
                        decimal montantVendu = item.MontantVenduAuto;
                        // Cost of the units counted as gone, valued at the per-unit purchase price
                        // computed at load time.
                        decimal capitalLigne = qteVendue * item.PrixAchatUnitaire;

                        // En point du jour (mode normal) : enregistrer la vente
                        if (qteVendue > 0 && !_modeControle)
                        {
                            using var cmdVente = new Microsoft.Data.Sqlite.SqliteCommand(@"
                                        INSERT INTO Ventes (ProduitId, QuantiteVendue, MontantTotal, DateModification, EstSynchronise, EstSupprime) 
                                        VALUES (@ProduitId, @QuantiteVendue, @MontantTotal, @DateModification, 0, 0)", conn, transaction);
                            cmdVente.Parameters.AddWithValue("@ProduitId", Convert.ToInt32(item.Id));
                            cmdVente.Parameters.AddWithValue("@QuantiteVendue", qteVendue);
                            cmdVente.Parameters.AddWithValue("@MontantTotal", montantVendu);
                            cmdVente.Parameters.AddWithValue("@DateModification", dateEnregistrement);
                            cmdVente.ExecuteNonQuery();
                        }

                        // Mettre à jour le stock
                        using var cmdUpdate = new Microsoft.Data.Sqlite.SqliteCommand(
                            "UPDATE Produits SET StockInitial = @StockRestant, DateModification = @Date WHERE Id = @Id", conn, transaction);
                        cmdUpdate.Parameters.AddWithValue("@StockRestant", stockRestant);
                        cmdUpdate.Parameters.AddWithValue("@Date", dateEnregistrement);
                        cmdUpdate.Parameters.AddWithValue("@Id", Convert.ToInt32(item.Id));
                        cmdUpdate.ExecuteNonQuery();

                        produitsTraites++;
                        ventesSoldeesCeJour += montantVendu;
                        capitalCeJour += capitalLigne;
                    }
                }

                // If no product had a usable count, nothing is kept.
                if (produitsTraites == 0)
                {
                    await DisplayAlert("Attention", "Veuillez renseigner le stock restant pour au moins un produit.", "OK");
                    transaction.Rollback();
                    return;
                }

                decimal benefice = ventesSoldeesCeJour - capitalCeJour;
                // Example: 50000 received against 52000 sold gives -2000, and the status text
                // starts with "Manquant de" followed by the negative amount.
                decimal ecartCaisse = sommeRecueFinale - ventesSoldeesCeJour;

                // En contrôle, les chiffres de vente / bénéfice sont des pertes,
                // on isole proprement : bénéfice = 0 et la « vente » = montant des pertes
                string statutCaisse = ecartCaisse == 0 ? "Caisse exacte"
                                     : ecartCaisse > 0 ? $"Surplus de +{ecartCaisse:N0} FCFA"
                                                       : $"Manquant de {ecartCaisse:N0} FCFA";
                // In control mode the summed amount is kept as the loss figure under VenteTotale,
                // while profit and gap are forced to 0; the amount received is already 0.
                if (_modeControle)
                {
                    benefice = 0;               // un contrôle ne dégage pas de bénéfice
                    ecartCaisse = 0;
                    statutCaisse = ventesSoldeesCeJour > 0
                        ? $"Inventaire de contrôle : pertes {ventesSoldeesCeJour:N0} FCFA"
                        : "Inventaire de contrôle : aucune perte";
                }

                // Enregistrement du Bilan détaillé (avec le responsable qui fait le point)
                string sqlBilan = @"
                            INSERT INTO BilansJournee (DateBilan, VenteTotale, Capital, Benefice, SommeRecue, Ecart, StatutCaisse, Responsable) 
                            VALUES (@DateBilan, @VenteTotale, @Capital, @Benefice, @SommeRecue, @Ecart, @StatutCaisse, @Responsable)";
                long bilanId = 0;
                using (var cmdBilan = new Microsoft.Data.Sqlite.SqliteCommand(sqlBilan, conn, transaction))
                {
                    cmdBilan.Parameters.AddWithValue("@DateBilan", dateEnregistrement);
                    cmdBilan.Parameters.AddWithValue("@VenteTotale", ventesSoldeesCeJour);
                    cmdBilan.Parameters.AddWithValue("@Capital", capitalCeJour);
                    cmdBilan.Parameters.AddWithValue("@Benefice", benefice);
                    cmdBilan.Parameters.AddWithValue("@SommeRecue", sommeRecueFinale);
                    cmdBilan.Parameters.AddWithValue("@Ecart", ecartCaisse);
                    cmdBilan.Parameters.AddWithValue("@StatutCaisse", statutCaisse);
                    cmdBilan.Parameters.AddWithValue("@Responsable", responsable);
                    cmdBilan.ExecuteNonQuery();
                }

                // Récupérer l'ID généré pour l'historique
                using (var cmdLast = new Microsoft.Data.Sqlite.SqliteCommand("SELECT last_insert_rowid();", conn, transaction))
                {
                    // last_insert_rowid returns the last id inserted on this connection, so this
                    // must run right after the summary insert and before any detail row.
                    bilanId = (long)cmdLast.ExecuteScalar();
                }

                // Enregistrement des Lignes de détail vendues
                foreach (var item in ProduitsInventaire)
                {
                    // Parsing with the same rules as the first loop picks the same products, so
                    // each stock update gets one detail line, including lines with nothing sold.
                    if (!string.IsNullOrWhiteSpace(item.StockPhysiqueSaisi) && decimal.TryParse(item.StockPhysiqueSaisi.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out decimal stockRest))
                    {
                        using var cmdLigne = new Microsoft.Data.Sqlite.SqliteCommand(@"
                                    INSERT INTO LignesBilanJournee (BilanId, NomProduit, QuantiteVendue, MontantVendu, StockRestant) 
                                    VALUES (@BilanId, @NomProduit, @QuantiteVendue, @MontantVendu, @StockRestant)", conn, transaction);
                        cmdLigne.Parameters.AddWithValue("@BilanId", bilanId);
                        cmdLigne.Parameters.AddWithValue("@NomProduit", item.Nom);
                        cmdLigne.Parameters.AddWithValue("@QuantiteVendue", item.QuantiteVendueAuto);
                        cmdLigne.Parameters.AddWithValue("@MontantVendu", item.MontantVenduAuto);
                        cmdLigne.Parameters.AddWithValue("@StockRestant", stockRest);
                        cmdLigne.ExecuteNonQuery();
                    }
                }

                // Nothing is stored until this commit; the sale, stock and summary rows become
                // visible together.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any exception inside the try undoes every write of this save before the message
                // is shown.
                transaction.Rollback();
                await DisplayAlert("Erreur", "Erreur lors de l'enregistrement : " + ex.Message, "OK");
                return;
            }
        }

        await DisplayAlert("Succès",
            _modeControle
                ? $"Inventaire de contrôle du {dateChoisie:dd/MM/yyyy} enregistré. Le stock a été mis à jour."
                : $"Inventaire et bilan du {dateChoisie:dd/MM/yyyy} enregistrés définitivement !", "OK");

        // Lance immédiatement la synchronisation du point (avec le responsable)
        _ = SyncService.SynchroniserAsync(false);

        // Reloading reads the updated stock as the new theoretical stock, clears the entries and
        // returns to daily mode.
        ChargerProduits();
    }
}
