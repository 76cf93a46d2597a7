/*
 * GetInvoicesRequest asks for documents in a date range with a search text. GetInvoiceRequest asks
 * for one document by its stored Id.
 */
using System;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO
{
    internal class GetInvoicesRequest : BaseOperationData
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public string Search { get; set; }
    }

    internal class GetInvoiceRequest : BaseOperationData
    {
        public int Id { get; set; }
    }
}
