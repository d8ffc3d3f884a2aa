using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeltaZo.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace BeltaZo.Services;

/// <summary>
/// Envoi des données du maquis à Digit'TI pour le suivi à distance.
///
/// La tablette envoie le catalogue, les journalières, les achats et la caisse qui ont changé depuis
/// le dernier envoi, si la licence le permet. Le curseur n'est avancé qu'après la confirmation du
/// serveur : une coupure d'internet ne provoque pas de perte, le prochain passage reprendra au
/// même endroit. Si le serveur répond 403 (suivi non activé) ou 401, l'envoi est suspendu
/// 30 minutes côté tablette avant une nouvelle tentative.
/// </summary>
public static class SyncService
{
	private const string PrefSecret = "DRARITEC_Sync_Secret_v1";
	private const string PrefHashes = "DRARITEC_Sync_Hashes_v1";
	private const string PrefDernierEnvoi = "DRARITEC_Sync_DernierEnvoi_v1";
	private const string PrefPause = "DRARITEC_Sync_Pause_v1";
	private const string PrefMessage = "DRARITEC_Sync_Message_v1";
	private const int NombreJoursEnvoyes = 120;
	private const int TailleLot = 40;

	private const string AdresseServeur = "https://licences.zenbetor.example";

	private static readonly JsonSerializerOptions Json =
		new(JsonSerializerDefaults.Web);

	private static readonly HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds(25)
	};

	private static readonly SemaphoreSlim Verrou = new(1, 1);

	public static string AdressePatron => $"{AdresseServeur}/patron";

	public static bool PossedeSecret =>
		!string.IsNullOrEmpty(Preferences.Default.Get(PrefSecret, string.Empty));

	/// <summary>Dernier message d'état de l'envoi, prêt à afficher sur le tableau de bord.</summary>
	public static string DernierMessage => Preferences.Default.Get(PrefMessage, string.Empty);

	public static DateTime? DernierEnvoi
	{
		get
		{
			long brut = Preferences.Default.Get(PrefDernierEnvoi, 0L);
			// Zero means no successful send yet; the ticks were stored from UtcNow, hence the Utc
			// kind.
			return brut > 0 ? new DateTime(brut, DateTimeKind.Utc) : null;
		}
	}

	/// <summary>Enregistre le secret reçu à l'activation (ou re-remis par le serveur).</summary>
	public static void EnregistrerSecret(string secret)
	{
		Preferences.Default.Set(PrefSecret, secret);
		// Clearing the hashes makes the next run resend every document under the new secret, and
		// clearing the pause lets it start at once.
		Preferences.Default.Remove(PrefHashes);
		Preferences.Default.Remove(PrefPause);
	}

	/// <summary>
	/// Envoie ce qui doit l'être. Sans danger à appeler souvent : hors réseau ou hors formule,
	/// elle rend la main sans rien faire. <paramref name="forcer"/> ignore la pause demandée
	/// par le serveur.
	/// </summary>
	public static async Task<(bool Ok, string Message)> SynchroniserAsync(bool forcer = false)
	{
		// A zero wait means a second caller returns immediately instead of queuing behind a
		// running send; the finally block releases only after this acquire succeeded, since early
		// returns sit inside the try.
		if (!await Verrou.WaitAsync(0))
			return (false, "Envoi déjà en cours…");
		try
		{
			if (!LicenceConfig.EstConfiguree)
				return (false, "Licence non configurée.");

			var statut = LicenceService.StatutActuel();
			if (!statut.Autorise)
				return (false, "Licence inactive.");
			if (!statut.PeutSuivreADistance)
				return Noter(false, "La formule Basique n'inclut pas le suivi à distance.");
			if (!PossedeSecret)
				return Noter(false, "En attente de la clé de synchro : vérifiez la licence avec internet.");

			long pause = Preferences.Default.Get(PrefPause, 0L);
			// The pause is stored as UTC ticks; a value of 0 or a past time lets the send proceed,
			// and forcer skips the check entirely.
			if (!forcer && pause > DateTime.UtcNow.Ticks)
				return (false, DernierMessage); // On respecte l'attente demandée par le serveur.

			if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
				return (false, "Pas de connexion internet : envoi dès le retour du réseau.");

			// Collection runs synchronous SQLite reads, so it is moved off the calling thread.
			var documents = await Task.Run(CollecterDocuments);
			var hashes = LireHashes();

			// A document is sent when its key has no stored hash or its content hash differs; an
			// unchanged document is never resent. Keys that vanished from the collection keep
			// their old hash and are not reported as deleted.
			var aEnvoyer = documents
				.Where(d => !hashes.TryGetValue(d.Key, out var dernier) || dernier != Empreinte(d.Value))
				.ToList();

			bool rienANouveau = aEnvoyer.Count == 0;

			// Envoyés par petits lots : une tablette engorgée de données le soir ne doit pas faire
			// une requête énorme dont une panne réseau détruirait une bonne partie.
			var lots = new List<List<KeyValuePair<string, string>>>();
			// With 95 changed documents and batches of 40, this yields batches of 40, 40 and 15.
			for (int i = 0; i < aEnvoyer.Count; i += TailleLot)
				lots.Add(aEnvoyer.Skip(i).Take(TailleLot).ToList());
			// When nothing changed, one empty batch is still posted, so the server still gets a
			// request and the last-send time and status message are updated.
			if (lots.Count == 0)
				lots.Add(new List<KeyValuePair<string, string>>()); // Un envoi vide sert de présence.

			foreach (var lot in lots)
			{
				using var requete = CreerRequete(HttpMethod.Post, "/api/sync/documents");
				requete.Content = new StringContent(
					ConstruireCorps(lot), Encoding.UTF8, "application/json");

				using var reponse = await Http.SendAsync(requete);

				if (reponse.StatusCode == HttpStatusCode.Forbidden)
				{
					// Le patron a coupé le suivi côté Digit'TI. On arrête les
					// tentatives et on le dit sur le tableau de bord.
					Preferences.Default.Set(PrefPause, DateTime.UtcNow.AddMinutes(30).Ticks);
					var message = await LireMessageAsync(reponse, "Suivi à distance non activé.");
					return Noter(false, message);
				}
				if (reponse.StatusCode == HttpStatusCode.Unauthorized)
				{
					// Secret refusé par le serveur : on suspend les tentatives.
					Preferences.Default.Set(PrefPause, DateTime.UtcNow.AddMinutes(30).Ticks);
					return Noter(false, "Appareil non reconnu par le serveur : demandez à Digit'TI de réinitialiser la synchro.");
				}
				// Other failures set no pause, so the next call retries straight away; hashes of
				// batches already confirmed stay recorded.
				if (!reponse.IsSuccessStatusCode)
				{
					var echec = await LireMessageAsync(reponse, "Le serveur a refusé l'envoi.");
					return Noter(false, echec);
				}

				// Le curseur bouge lot par lot : une coupure au milieu ne fait pas perdre
				// ce qui a déjà été confirmé.
				foreach (var d in lot)
					hashes[d.Key] = Empreinte(d.Value);
				EcrireHashes(hashes);
			}

			// Reached only when every batch succeeded, so a successful run lifts any pause left by
			// an earlier 401 or 403.
			Preferences.Default.Remove(PrefPause);
			Preferences.Default.Set(PrefDernierEnvoi, DateTime.UtcNow.Ticks);
			return Noter(true, rienANouveau
				? "Tout est à jour."
				: $"{aEnvoyer.Count} élément(s) envoyé(s).");
		}
		catch (TaskCanceledException)
		{
			return Noter(false, "Le serveur ne répond pas. Nouvel essai plus tard.");
		}
		catch (Exception)
		{
			return Noter(false, "Envoi impossible pour le moment. Nouvel essai plus tard.");
		}
		finally
		{
			Verrou.Release();
		}
	}

	/// <summary>
	/// Le statut du suivi côté Digit'TI. Null si injoignable : on n'affiche rien de
	/// faux, mais on ne bloque jamais l'écran du tableau de bord pour autant.
	/// </summary>
	public static async Task<StatutSuivi?> StatutAsync()
	{
		if (!PossedeSecret || Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
			return null;
		try
		{
			using var requete = CreerRequete(HttpMethod.Get, "/api/sync/statut");
			using var reponse = await Http.SendAsync(requete);
			if (!reponse.IsSuccessStatusCode)
				return null;
			return await reponse.Content.ReadFromJsonAsync<StatutSuivi>(Json);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Le code à six chiffres à transmettre au patron, prêt à afficher.
	/// </summary>
	public static async Task<(string? Code, string Message)> DemanderCodePatronAsync()
	{
		if (!PossedeSecret)
			return (null, "Clé de synchro absente : vérifiez d'abord la licence avec internet (menu Abonnement).");
		if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
			return (null, "Connectez la tablette à internet pour afficher un code.");

		try
		{
			using var requete = CreerRequete(HttpMethod.Post, "/api/sync/code-patron");
			using var reponse = await Http.SendAsync(requete);
			if (!reponse.IsSuccessStatusCode)
			{
				var message = await LireMessageAsync(reponse, "Impossible d'obtenir un code.");
				return (null, message);
			}
			using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync());
			// GetProperty throws when "code" is absent, which the catch turns into the
			// unreachable-server message.
			return (doc.RootElement.GetProperty("code").GetString(), string.Empty);
		}
		catch
		{
			return (null, "Impossible de joindre le serveur.");
		}
	}

	/// <summary>
	/// "Déconnecter tous les téléphones" : demande au serveur de révoquer l'accès
	/// de chaque téléphone appairé à la licence.
	/// </summary>
	public static async Task<(bool Ok, string Message)> DeconnecterTelephonesAsync()
	{
		if (!PossedeSecret || Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
			return (false, "Connectez la tablette à internet.");

		try
		{
			using var requete = CreerRequete(HttpMethod.Post, "/api/sync/deconnecter-telephones");
			using var reponse = await Http.SendAsync(requete);
			if (reponse.IsSuccessStatusCode)
				return (true, "Tous les téléphones ont été déconnectés.");
			var message = await LireMessageAsync(reponse, "Opération refusée.");
			return (false, message);
		}
		catch
		{
			return (false, "Impossible de joindre le serveur.");
		}
	}

	// --- Documents & collecte -------------------------------------------------

	private static Dictionary<string, string> CollecterDocuments()
	{
		var documents = new Dictionary<string, string>();

		using (var conn = DatabaseHelper.GetConnection())
		{
			conn.Open();

			// L'état : le catalogue des produits.
			var catalogue = new List<object>();
			try
			{
				using var cmd = new SqliteCommand(
					"SELECT Nom, PrixVente, PrixAchatCasier, TypeCasier, StockInitial " +
					"FROM Produits WHERE EstSupprime = 0 ORDER BY Nom", conn);
				using var reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					catalogue.Add(new
					{
						nom = Texte(reader, 0),
						prixVente = Nombre(reader, 1),
						prixAchat = Nombre(reader, 2),
						type = (int)Nombre(reader, 3),
						stockInitial = Nombre(reader, 4)
					});
				}
			}
			catch (Exception) { }

			// The catalogue document is always present, even as an empty list when the query
			// fails, so the state key never disappears.
			documents["etat"] = JsonSerializer.Serialize(new { catalogue }, Json);

			// L'identité de l'établissement, si elle est renseignée.
			var etab = EtablissementService.Lire();
			if (etab.EstRenseigne)
			{
				documents["etablissement"] = JsonSerializer.Serialize(new
				{
					nom = etab.Nom,
					adresse = etab.Adresse,
					telephone = etab.Telephone,
					logoBase64 = EtablissementService.LogoBase64()
				}, Json);
			}

			// Les journalières, et leurs lignes de vente, avec le total de chaque article.
			try
			{
				// Lines are grouped by report id first, so each daily report below picks its own
				// lines; lines with a null report id fall under 0.
				var lignesParBilan = new Dictionary<long, List<object>>();
				try
				{
					using var cmd = new SqliteCommand(
						"SELECT BilanId, NomProduit, QuantiteVendue, MontantVendu, StockRestant " +
						"FROM LignesBilanJournee", conn);
					using var reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						long idBilan = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
						if (!lignesParBilan.TryGetValue(idBilan, out var lignes))
							lignesParBilan[idBilan] = lignes = new List<object>();
						lignes.Add(new
						{
							nom = Texte(reader, 1),
							quantite = Nombre(reader, 2),
							montant = Nombre(reader, 3),
							stockRestant = Nombre(reader, 4)
						});
					}
				}
				catch { } // les lignes manquantes n'empêchent pas d'envoyer les totaux.

				// Only the 120 highest ids are sent. Older reports stay in the stored hashes but
				// are no longer collected.
				using (var cmd = new SqliteCommand(
					$"SELECT Id, DateBilan, VenteTotale, Capital, Benefice, SommeRecue, Ecart, " +
					$"StatutCaisse, Responsable FROM BilansJournee ORDER BY Id DESC LIMIT {NombreJoursEnvoyes}", conn))
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						long id = reader.GetInt64(0);
						// The key includes the row id, so each report hashes and resends on its
						// own.
						documents[$"jour-{id}"] = JsonSerializer.Serialize(new
						{
							id,
							date = NormaliserDate(Texte(reader, 1)),
							venteTotale = Nombre(reader, 2),
							capital = Nombre(reader, 3),
							benefice = Nombre(reader, 4),
							sommeRecue = Nombre(reader, 5),
							ecart = Nombre(reader, 6),
							statutCaisse = Texte(reader, 7),
							responsable = Texte(reader, 8),
							lignes = lignesParBilan.TryGetValue(id, out var lignes) ? lignes : new List<object>()
						}, Json);
					}
				}
			}
			catch (Exception) { }

			// Les achats, avec leurs lignes.
			try
			{
				var lignesParAchat = new Dictionary<long, List<object>>();
				using (var cmdLignes = new SqliteCommand(
					"SELECT AchatId, ProduitNom, Quantite, PrixUnitaire, MontantLigne " +
					"FROM AchatsDetails", conn))
				using (var readerLignes = cmdLignes.ExecuteReader())
				{
					while (readerLignes.Read())
					{
						long idAchat = readerLignes.IsDBNull(0) ? 0 : readerLignes.GetInt64(0);
						if (!lignesParAchat.TryGetValue(idAchat, out var lignes))
							lignesParAchat[idAchat] = lignes = new List<object>();
						lignes.Add(new
						{
							nom = Texte(readerLignes, 1),
							quantite = Nombre(readerLignes, 2),
							prixUnitaire = Nombre(readerLignes, 3),
							montant = Nombre(readerLignes, 4)
						});
					}
				}

				// The purchase limit reuses the day count, so it caps at 120 purchases, not 120
				// days.
				using (var cmd = new SqliteCommand(
					$"SELECT Id, DateAchat, MontantTotal, Fournisseur, Acheteur FROM Achats " +
					$"ORDER BY Id DESC LIMIT {NombreJoursEnvoyes}", conn))
				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						long id = reader.GetInt64(0);
						documents[$"achat-{id}"] = JsonSerializer.Serialize(new
						{
							id,
							date = NormaliserDate(Texte(reader, 1)),
							montant = Nombre(reader, 2),
							fournisseur = Texte(reader, 3),
							acheteur = Texte(reader, 4),
							lignes = lignesParAchat.TryGetValue(id, out var lignes) ? lignes : new List<object>()
						}, Json);
					}
				}
			}
			catch (Exception) { }

			// La caisse, seulement si la formule l'inclut.
			try
			{
				// The licence is read again here, so caisse documents are only included while the
				// plan allows the till.
				if (LicenceService.StatutActuel().PeutUtiliserCaisse)
				{
					foreach (var doc in CaisseService.DocumentsPourSynchro())
						documents[doc.Key] = doc.Value;
				}
			}
			catch (Exception) { }

			return documents;
		}
	}

	/// <summary>
	/// Invariant culture keeps numbers and dates written the same on any device language, so the
	/// hashes do not change with the language setting.
	/// </summary>
	private static string Texte(SqliteDataReader r, int i) =>
		r.IsDBNull(i) ? string.Empty : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

	/// <summary>
	/// Lit un montant quel que soit son type en base ; un texte est lu avec le séparateur
	/// neutre (point), puis avec celui de la langue de l'appareil.
	/// </summary>
	private static decimal Nombre(SqliteDataReader r, int i)
	{
		if (r.IsDBNull(i))
			return 0;

		var valeur = r.GetValue(i);
		if (valeur is long l)
			return l;
		if (valeur is double d)
			return (decimal)d;
		if (valeur is string s)
		{
			// Trying the invariant culture first keeps "12.50" as 12.50; it takes no group
			// separator, so "12,50" written on a French device fails here and the device culture
			// reads it as 12.50.
			if (decimal.TryParse(s, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
					System.Globalization.CultureInfo.InvariantCulture, out var neutre))
			{
				return neutre;
			}
			if (decimal.TryParse(s, System.Globalization.NumberStyles.Any,
					System.Globalization.CultureInfo.CurrentCulture, out var local))
			{
				return local;
			}
			return 0;
		}

		try
		{
			return Convert.ToDecimal(valeur, System.Globalization.CultureInfo.InvariantCulture);
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Les dates sont stockées sous des formes variées selon l'écran qui les a écrites.
	/// On les remet dans un format unique et stable.
	/// </summary>
	private static string NormaliserDate(string brut)
	{
		if (string.IsNullOrWhiteSpace(brut))
			return string.Empty;

		// The output format drops seconds, so "2024-01-05 14:30:59" and "05/01/2024 14:30" give
		// the same minute text.
		string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
			"dd/MM/yyyy 'à' HH:mm", "dd/MM/yyyy HH:mm", "dd/MM/yyyy" };
		if (DateTime.TryParseExact(brut.Trim(), formats,
				System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.None, out var d))
		{
			return d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		}
		if (DateTime.TryParse(brut, System.Globalization.CultureInfo.CurrentCulture,
				System.Globalization.DateTimeStyles.None, out var d2))
		{
			return d2.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		}
		// An unparsable date is sent as stored rather than emptied.
		return brut;
	}

	// --- Requêtes HTTP & corps ------------------------------------------------

	private static HttpRequestMessage CreerRequete(HttpMethod m, string chemin)
	{
		return new HttpRequestMessage(m, AdresseServeur + chemin)
		{
			Headers =
			{
				{ "X-Appareil-Id", IdentifiantAppareil.Obtenir() },
				{ "X-Appareil-Secret",
					Preferences.Default.Get(PrefSecret, string.Empty) }
			}
		};
	}

	private static string ConstruireCorps(List<KeyValuePair<string, string>> lot)
	{
		using var ms = new MemoryStream();
		using (var w = new Utf8JsonWriter(ms))
		{
			w.WriteStartObject();
			w.WriteStartArray("documents");
			foreach (var d in lot)
			{
				w.WriteStartObject();
				w.WriteString("cle", d.Key);
				w.WritePropertyName("contenu");
				// Le contenu est déjà du JSON : on l'insère tel quel, pas comme une chaîne.
				w.WriteRawValue(d.Value, skipInputValidation: false);
				w.WriteEndObject();
			}
			w.WriteEndArray();
			w.WriteEndObject();
		}
		// Utf8JsonWriter must be disposed (flushed) before the stream is read, hence the inner
		// using block.
		return Encoding.UTF8.GetString(ms.ToArray());
	}

	private static async Task<string> LireMessageAsync(HttpResponseMessage reponse, string parDefaut)
	{
		try
		{
			// Any body that is not a JSON object with a non-empty message string falls back to the
			// default text.
			using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync());
			if (doc.RootElement.TryGetProperty("message", out var m))
			{
				var texte = m.GetString();
				if (!string.IsNullOrEmpty(texte))
					return texte;
			}
		}
		catch { }
		return parDefaut;
	}

	private static (bool, string) Noter(bool ok, string message)
	{
		// Only results passed through here update the dashboard message; early returns such as
		// "already running" or "no internet" leave the previous message in place.
		Preferences.Default.Set(PrefMessage, message);
		return (ok, message);
	}

	// --- Hashes d'envoi -------------------------------------------------------

	private static string Empreinte(string contenu)
		=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contenu)));

	private static Dictionary<string, string> LireHashes()
	{
		try
		{
			var brut = Preferences.Default.Get(PrefHashes, string.Empty);
			return string.IsNullOrEmpty(brut)
				? new Dictionary<string, string>()
				: JsonSerializer.Deserialize<Dictionary<string, string>>(brut) ?? new();
		}
		catch
		{
			return new Dictionary<string, string>();
		}
	}

	private static void EcrireHashes(Dictionary<string, string> hashes)
	{
		Preferences.Default.Set(PrefHashes, JsonSerializer.Serialize(hashes));
	}
}
