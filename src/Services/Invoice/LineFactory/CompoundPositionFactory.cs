/*
 * Turns a compound order item into invoice lines in a fixed order: a line for the primary
 * component, then one for the secondary component when there is one, each followed by its own
 * modifier lines, and last the lines for the modifiers common to the whole item. Component lines
 * take their sum and VAT code from the component itself, and all modifier lines come from the
 * shared modifier factory.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    internal sealed class CompoundPositionFactory : BaseItemFactory<IOrderCompoundItem>
    {
        public CompoundPositionFactory(IItemFactory<IEnumerable<IOrderModifierItem>> modifierPositionFactory,
            IVatManager vatManager)
            : base(modifierPositionFactory, vatManager)
        {

        }

        public override IEnumerable<InvoiceLineData> FromOrderItem(IOrderCompoundItem compoundItem)
        {
            // Return components
            var resultItems = new List<InvoiceLineData>();
            resultItems.AddRange(GetItems(compoundItem.PrimaryComponent, compoundItem.Amount));
            // A compound item may have only a primary component; a null secondary component adds
            // no lines.
            if (compoundItem.SecondaryComponent != null)
            {
                resultItems.AddRange(GetItems(compoundItem.SecondaryComponent, compoundItem.Amount));
            }
            // Return compound modifiers
            if (compoundItem.CommonModifiers?.Count > 0)
            {
                // The null-conditional Count is null for a null collection, and null > 0 is false,
                // so a missing or empty list of common modifiers skips this call.
                resultItems.AddRange(_modifierPositionFactory.FromOrderItem(compoundItem.CommonModifiers));
            }
            return resultItems;
        }

        private IEnumerable<InvoiceLineData> GetItems(IOrderCompoundItemComponent component, decimal amount)
        {
            // Return position
            var result = GetPositionLine(component);
            // The quantity is the compound item's Amount, not a value of the component, so both
            // halves of a two-part item get the same quantity.
            result.Quantity = amount;
            var resultItems = new List<InvoiceLineData>(1) {result};
            
            // Return position modifiers
            resultItems.AddRange(_modifierPositionFactory.FromOrderItem(component.Modifiers));
            return resultItems;
        }

        private InvoiceLineData GetPositionLine(IOrderCompoundItemComponent item)
        {
            return new InvoiceLineData
            {
                Name = item.Product?.Name,
                Code = item.Product?.Number.TrimToNull(),
                Unit = item.Product?.MeasuringUnit?.Name.TrimToNull(),
                GrossAmount = item.ResultSum,
                VatCode = _vatManager.GetVatCode(item.Product, item.TaxPercent)
            };
        }
    }
}
