/*
 * Holds one record's identifier, date text, status text and decimal totals, and derives a
 * day/month/year display string from the stored date text.
 */
using System;

namespace BeltaZo.Views
{
    public class BilanItemModel
    {
        public string Id { get; set; } = string.Empty;
        public string DateBilan { get; set; } = string.Empty;
        public string StatutCaisse { get; set; } = string.Empty;

        // CONVERSION DE LA DATE POUR LE XAML
        public string DateFormatee
        {
            get
            {
                // Parsing follows the current culture, so a parsable value is rewritten as
                // day/month/year.
                if (DateTime.TryParse(DateBilan, out DateTime d))
                    return d.ToString("dd/MM/yyyy");
                // Empty or unparsable text is returned unchanged.
                return DateBilan;
            }
        }

        public decimal VenteTotale { get; set; }
        public decimal CapitalTotal { get; set; }
        public decimal BeneficeTotal { get; set; }
        public decimal SommeRecue { get; set; }
        public decimal EcartCaisse { get; set; }
    }
}
