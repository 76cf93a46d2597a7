/*
 * Turns a list of order modifiers into invoice lines, one for each modifier that is not marked
 * deleted. Each line takes the modifier's own amount as its quantity, its result sum as the gross
 * amount, and a VAT code from the VAT manager.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    internal class ModifierPositionFactory : IItemFactory<IEnumerable<IOrderModifierItem>>
    {
        private readonly IVatManager _vatManager;
        public ModifierPositionFactory(IVatManager vatManager)
        {
            _vatManager = vatManager;
        }
        public IEnumerable<InvoiceLineData> FromOrderItem(IEnumerable<IOrderModifierItem> items)
        {
            // Deleted modifiers yield no line. The result is deferred, so the lines are built
            // again each time it is enumerated.
            return items.Where(i => !i.Deleted).Select(GetPositionLine);
        }

        private InvoiceLineData GetPositionLine(IOrderModifierItem item)
        {
            return new InvoiceLineData
            {
                Name = item.Product?.Name,
                Code = item.Product?.Number.TrimToNull(),
                Quantity = item.Amount,
                Unit = item.Product?.MeasuringUnit?.Name.TrimToNull(),
                GrossAmount = item.ResultSum,
                VatCode = _vatManager.GetVatCode(item.Product, item.TaxPercent)
            };
        }
    }
}
