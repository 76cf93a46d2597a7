/*
 * Presents one document line as display strings. Text fields go through StatusMessages.OrEmpty,
 * quantity shows at most three decimals, and the amounts use two-decimal number formatting in the
 * current culture.
 */
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice;

namespace Resto.Front.Api.SzamlazzInvocePlugin.UI
{
    internal sealed class InvoiceLineItem
    {
        private readonly DocumentLineData _line;
        public InvoiceLineItem(DocumentLineData line)
        {
            _line = line;
        }
        
        public string Name => StatusMessages.OrEmpty(_line.Name);
        public string Code => StatusMessages.OrEmpty(_line.Code);
        /// <summary>
        /// "0.###" drops trailing zeros, so 2.500 shows as "2.5" and 3 shows as "3".
        /// </summary>
        public string Quantity => _line.Quantity.ToString("0.###");
        public string Unit => StatusMessages.OrEmpty(_line.Unit);
        public string VatCode => StatusMessages.OrEmpty(_line.VatCode);
        /// <summary>
        /// "N2" rounds to two decimals and adds group separators, so in en-US 1234.5 becomes
        /// "1,234.50".
        /// </summary>
        public string Net => _line.Net.ToString("N2");
        public string Vat => _line.Vat.ToString("N2");
        public string Gross => _line.Gross.ToString("N2");
    }
}
