using System;

namespace BeltaZo.Models
{
    // Classe de base pour les propriétés communes et la synchronisation
    public abstract class BaseModel
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string, so an Id exists before the record is ever
        /// stored.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// This is UTC in yyyy-MM-dd HH:mm:ss form, so ordering the strings orders the times.
        /// </summary>
        public string DateModification { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// The flags are int rather than bool, to match the INTEGER columns that hold them.
        /// </summary>
        public int EstSynchronise { get; set; } = 0; // 0 = Non, 1 = Oui
        public int EstSupprime { get; set; } = 0;    // 0 = Non, 1 = Oui
    }


    // Modèle des Produits (Marchandises)
    public class ProduitModel : BaseModel
    {
        public string Nom { get; set; } = string.Empty;
        public decimal PrixVente { get; set; }      // Prix de vente au détail
        public decimal PrixAchatCasier { get; set; }// Prix d'achat du casier/pack
        /// <summary>
        /// These values are not checked here, and a new instance starts at 0.
        /// </summary>
        public int TypeCasier { get; set; }         // 6, 12, 24 ou 32
        public decimal StockInitial { get; set; }   // Stock physique au démarrage
    }
    // Modèle de la Vente
    public class VenteModel : BaseModel
    {
        public string ProduitId { get; set; } = string.Empty;
        public decimal QuantiteVendue { get; set; }      // Quantité sortie du stock
        public decimal MontantTotal { get; set; }        // Montant généré par la vente
    }

    // Modèle de l'Achat (Approvisionnement fournisseur)
    public class AchatModel : BaseModel
    {
        public string ProduitId { get; set; } = string.Empty;
        public decimal QuantiteCasiers { get; set; }     // Nombre de casiers réceptionnés
        public decimal CoutTotal { get; set; }           // Argent sorti de la caisse pour cet achat
    }
}
