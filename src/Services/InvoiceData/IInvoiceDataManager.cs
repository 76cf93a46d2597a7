namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData
{
    using System;

    /// <summary>
    /// The buyer's invoice details of an order, kept until the order's invoice is issued.
    /// </summary>
    internal interface IInvoiceDataManager
    {
        /// <summary>
        /// The order's details, or null when there are none or they cannot be read.
        /// </summary>
        OrderInvoiceData TryGet(Guid orderId);

        /// <summary>
        /// Stores the details under their order, stamped with the time of saving. The order and
        /// the buyer are required.
        /// </summary>
        void Save(OrderInvoiceData data);

        void Remove(Guid orderId);
    }
}
