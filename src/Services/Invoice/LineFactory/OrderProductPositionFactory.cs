/*
 * Turns one ordered product into invoice lines. The first line is for the product itself, and the
 * lines the injected modifier factory builds from its assigned modifiers follow it; the VAT code
 * comes from the VAT manager.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    using System.Collections.Generic;
    using Data.Orders;
    using Extensions;
    using ExternalOperations.DTO;

    /// <summary>
    /// Создатель позиций товаров
    /// </summary>
    sealed internal class OrderProductPositionFactory : BaseItemFactory<IOrderProductItem>
    {
        public OrderProductPositionFactory(
            IItemFactory<IEnumerable<IOrderModifierItem>> modifierPositionFactory,
            VatManager.IVatManager vatManager) : base(modifierPositionFactory, vatManager)
        {
        }

        public override IEnumerable<InvoiceLineData> FromOrderItem(IOrderProductItem productItem)
        {
            // The product line goes first so its modifier lines follow it in the invoice. The list
            // grows past its initial capacity of one when modifiers are added.
            var resultList = new List<InvoiceLineData>(1) {GetPositionLine(productItem)};

            resultList.AddRange(_modifierPositionFactory.FromOrderItem(productItem.AssignedModifiers));
            
            return resultList;
        }
        
        /// <summary>
        /// When the product is missing, its name, code and unit stay null instead of failing.
        /// Quantity and gross amount come from the order item itself.
        /// </summary>
        private InvoiceLineData GetPositionLine(IOrderProductItem item) =>
            new InvoiceLineData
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
