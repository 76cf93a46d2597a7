using System;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    /// <summary>
    /// Reversing the invoice of an order.
    /// </summary>
    internal class ReverseInvoiceRequest : BaseOperationData
    {
        public Guid OrderId { get; set; }

        public DateTime Date { get; set; }

        public string ExternalId { get; set; }
    }

    /// <summary>
    /// Sending a stored document once more.
    /// </summary>
    internal class RetryInvoiceRequest : BaseOperationData
    {
        public int Id { get; set; }
    }
}
