/*
 * Common base for the line factories that turn one order item of type T into invoice lines. It
 * holds the modifier line factory and the VAT manager that the subclasses share, and leaves
 * FromOrderItem to each subclass.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.VatManager;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Invoice.LineFactory
{
    internal abstract class BaseItemFactory<T> : IItemFactory<T> where T : class
    {
        protected readonly IItemFactory<IEnumerable<IOrderModifierItem>> _modifierPositionFactory;
        protected readonly IVatManager _vatManager;

        public abstract IEnumerable<InvoiceLineData> FromOrderItem(T item);

        protected BaseItemFactory(IItemFactory<IEnumerable<IOrderModifierItem>> modifierPositionFactory,
            IVatManager vatManager)
        {
            _modifierPositionFactory = modifierPositionFactory;
            _vatManager = vatManager;
        }
    }
}
