namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.InvoiceData
{
    using System;
    using ExternalOperations.DTO;

    /// <summary>
    /// Invoice details saved for an order.
    /// </summary>
    internal class OrderInvoiceData : BaseOperationData
    {
        public Guid OrderId { get; set; }

        /// <summary>
        /// This is UTC, set by Save. The default value means undated, and cleanup removes such
        /// records regardless of age.
        /// </summary>
        public DateTime SavedAt { get; set; }

        public InvoiceBuyerData Buyer { get; set; }
    }
}
