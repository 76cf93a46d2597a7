/*
 * Turns one order service into a single invoice line, with the VAT code taken from the VAT
 * manager.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    using System.Collections.Generic;
    using System.Linq;
    using Data.Orders;
    using Extensions;
    using ExternalOperations.DTO;

    /// <summary>
    /// Создатель услуг.
    /// </summary>
    internal class ServicePositionFactory : IItemFactory<IOrderServiceItem>
    {
        private readonly VatManager.IVatManager _vatManager;

        public ServicePositionFactory(VatManager.IVatManager vatManager)
        {
            _vatManager = vatManager;
        }

        public IEnumerable<InvoiceLineData> FromOrderItem(IOrderServiceItem orderService) =>
            new List<InvoiceLineData> {GetPositionLine(orderService)};

        /// <summary>
        /// Quantity is derived from the result sum and the unit price. A result sum of 1500 at a
        /// price of 500 gives 3, one of 1350 at 500 gives 2.7, and a zero price gives 1 instead of
        /// dividing by zero.
        /// </summary>
        private InvoiceLineData GetPositionLine(IOrderServiceItem item) =>
            new InvoiceLineData
            {
                Name = item.Service?.Name,
                Code = item.Service?.Number.TrimToNull(),
                Quantity = item.Price == 0m ? 1m : item.ResultSum / item.Price,
                Unit = item.Service?.MeasuringUnit?.Name.TrimToNull(),
                GrossAmount = item.ResultSum,
                VatCode = _vatManager.GetVatCode(item.Service, item.TaxPercent)
            };
    }
}
