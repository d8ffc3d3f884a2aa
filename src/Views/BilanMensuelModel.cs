using BeltaZo.Services;
using Microsoft.Data.Sqlite;

namespace BeltaZo.Views
{
    // Classe de modèle mise à jour pour garantir le tri chronologique parfait sur 4 chiffres
    public class BilanMensuelModel
    {
        /// <summary>
        /// The year-month key sorts correctly as plain text because the year comes first and the
        /// month is zero-padded, unlike the display form.
        /// </summary>
        public string CleTri { get; set; } = string.Empty; // Format absolu : "2026-06"
        public string MoisAnnee { get; set; } = string.Empty; // Format visuel : "06/2026"
        public decimal ChiffreAffaires { get; set; }
        public decimal TotalAchats { get; set; }
        public decimal TotalCapital { get; set; }
        public decimal TotalBenefice { get; set; }
        public bool EstCloture { get; set; }

        // Propriété utilisée par le XAML (IsVisible) pour n'activer le bouton Edit que sur les mois ouverts
        public bool NonCloture => !EstCloture;

        /// <summary>
        /// Status text and colour are both derived from EstCloture, so they always agree.
        /// </summary>
        public string Statut => EstCloture ? "🔒 Mois Archivé" : "🔓 Mois En Cours";
        public string CouleurStatutHex => EstCloture ? "#10B981" : "#F59E0B";
    }
}
