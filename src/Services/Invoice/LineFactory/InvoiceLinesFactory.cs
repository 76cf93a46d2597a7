/*
 * Builds the invoice lines of a whole order by flattening its root items, in their order, into
 * lines. Each item is sent by its runtime type to the factory for plain products, compound items
 * or services, and any other kind of root item throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    internal class InvoiceLinesFactory : IInvoiceLinesFactory
    {
        private readonly IItemFactory<IOrderCompoundItem> _compoundPositionFactory;
        private readonly IItemFactory<IOrderProductItem> _orderProductPositionFactory;
        private readonly IItemFactory<IOrderServiceItem> _servicePositionFactory;

        public InvoiceLinesFactory(IItemFactory<IOrderCompoundItem> compoundPositionFactory,
            IItemFactory<IOrderProductItem> orderProductPositionFactory,
            IItemFactory<IOrderServiceItem> servicePositionFactory)
        {
            _compoundPositionFactory = compoundPositionFactory;
            _orderProductPositionFactory = orderProductPositionFactory;
            _servicePositionFactory = servicePositionFactory;
        }
        public IEnumerable<InvoiceLineData> GetPositionLines(IOrder order)
        {
            // SelectMany is deferred, so the item factories run, and an unsupported item throws,
            // only when the caller enumerates the result, not when this method returns.
            return order.Items.SelectMany(GetPositions);
        }
        
        private IEnumerable<InvoiceLineData> GetPositions(IOrderRootItem item)
        {
            switch (item)
            {
                // If one item implemented more than one of these interfaces, the first matching
                // case would win.
                case IOrderProductItem productItem:
                    return _orderProductPositionFactory.FromOrderItem(productItem);
                case IOrderCompoundItem compoundItem:
                    return _compoundPositionFactory.FromOrderItem(compoundItem);
                case IOrderServiceItem serviceItem:
                    return _servicePositionFactory.FromOrderItem(serviceItem);
                default:
                    throw new NotSupportedException(item.GetType().Name + " not supported.");
            }
        }
    }
}
