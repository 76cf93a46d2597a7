/*
 * Converts persisted invoice records into the storage model and copies buyer data between the
 * flattened record columns and BuyerDetails. A record's status is not stored; it is derived from
 * its fields in a fixed priority order. ToModel combines that status with the buyer mapping and an
 * ordered copy of the lines. IsIssued goes through a full ToModel conversion, so it depends on the
 * same mapping.
 */
namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage
{
    using System;
    using System.Linq;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
    using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
    using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

    internal static class InvoiceRecordMapping
    {
        /// <summary>
        /// One-to-one mapping; any value outside the four listed kinds, such as an integer cast to
        /// the enum, throws ArgumentOutOfRangeException.
        /// </summary>
        public static DocumentKind ToDocumentKind(this InvoiceKind kind)
        {
            switch (kind)
            {
                case InvoiceKind.Sale:
                    return DocumentKind.Sale;
                case InvoiceKind.Prepayment:
                    return DocumentKind.Prepayment;
                case InvoiceKind.Final:
                    return DocumentKind.Final;
                case InvoiceKind.Correction:
                    return DocumentKind.Correction;
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown invoice kind");
            }
        }

        /// <summary>
        /// Checks run in priority order and the first match wins: duplicate, then pending when no
        /// answer has been recorded, then error, cancelled, corrected, and finally success. For
        /// example, a record with AnsweredAt set, IsSuccess false and CancelledById set reports
        /// Error, not Cancelled, and a duplicate reports Duplicate whatever its other fields hold.
        /// </summary>
        public static DocumentStatus Status(this InvoiceRecord record)
        {
            if (record.DuplicateOfId.HasValue)
            {
                return DocumentStatus.Duplicate;
            }
            if (!record.AnsweredAt.HasValue)
            {
                return DocumentStatus.Pending;
            }
            if (!record.IsSuccess)
            {
                return DocumentStatus.Error;
            }
            if (record.CancelledById.HasValue)
            {
                return DocumentStatus.Cancelled;
            }
            if (record.IsCorrected)
            {
                return DocumentStatus.Corrected;
            }
            return DocumentStatus.Success;
        }

        /// <summary>
        /// Builds the whole model, lines included, only to read IsIssued, so the rule for "issued"
        /// is the one defined on StoredInvoice.
        /// </summary>
        public static bool IsIssued(this InvoiceRecord record) => record.ToModel().IsIssued;

        public static void SetBuyer(this InvoiceRecord record, BuyerDetails buyer)
        {
            // A null buyer leaves the existing buyer columns unchanged instead of clearing them.
            if (buyer == null)
            {
                return;
            }
            record.BuyerClientType = buyer.ClientType;
            record.BuyerName = buyer.Name;
            record.BuyerCountry = buyer.Country;
            record.BuyerZip = buyer.Zip;
            record.BuyerCity = buyer.City;
            record.BuyerAddress = buyer.Address;
            record.BuyerEmail = buyer.Email;
            record.BuyerSendEmail = buyer.SendEmail;
            record.BuyerTaxNumber = buyer.TaxNumber;
            record.BuyerEuTaxNumber = buyer.EuTaxNumber;
        }

        /// <summary>
        /// Always returns a new BuyerDetails, even when every buyer column is null, so a record
        /// whose buyer was never set still yields a non-null buyer object.
        /// </summary>
        public static BuyerDetails ToBuyer(this InvoiceRecord record) => new BuyerDetails
        {
            ClientType = record.BuyerClientType,
            Name = record.BuyerName,
            Country = record.BuyerCountry,
            Zip = record.BuyerZip,
            City = record.BuyerCity,
            Address = record.BuyerAddress,
            Email = record.BuyerEmail,
            SendEmail = record.BuyerSendEmail,
            TaxNumber = record.BuyerTaxNumber,
            EuTaxNumber = record.BuyerEuTaxNumber,
        };

        /// <summary>
        /// Lines are copied in Position order regardless of the order in which they were loaded,
        /// and a null Lines collection produces an empty list rather than null. Status comes from
        /// the Status method above, not from a stored column.
        /// </summary>
        public static StoredInvoice ToModel(this InvoiceRecord record) => new StoredInvoice
        {
            Id = record.Id,
            Kind = record.Kind,
            Status = record.Status(),
            OrderId = record.OrderId,
            OrderNumber = record.OrderNumber,
            ExternalId = record.ExternalId,
            CreatedAt = record.CreatedAt,
            Date = record.Date,
            PaymentMethod = record.PaymentMethod,
            Comment = record.Comment,
            Buyer = record.ToBuyer(),
            Lines = (record.Lines ?? new System.Collections.Generic.List<InvoiceLineRecord>())
                                     .OrderBy(l => l.Position)
                                     .Select(l => new StoredInvoiceLine
                                     {
                                         Name = l.Name,
                                         Code = l.Code,
                                         Quantity = l.Quantity,
                                         Unit = l.Unit,
                                         GrossAmount = l.GrossAmount,
                                         VatCode = l.VatCode,
                                         NetUnitPrice = l.NetUnitPrice,
                                         Net = l.Net,
                                         Vat = l.Vat,
                                         Gross = l.Gross,
                                     })
                                     .ToList(),
            NetTotal = record.NetTotal,
            VatTotal = record.VatTotal,
            GrossTotal = record.GrossTotal,
            RelatedInvoiceId = record.RelatedInvoiceId,
            RelatedInvoiceNumber = record.RelatedInvoiceNumber,
            FinalInvoiceId = record.FinalInvoiceId,
            CancelledById = record.CancelledById,
            IsCorrected = record.IsCorrected,
            DuplicateOfId = record.DuplicateOfId,
            Attempts = record.Attempts,
            LastAttemptAt = record.LastAttemptAt,
            AnsweredAt = record.AnsweredAt,
            InvoiceNumber = record.InvoiceNumber,
            DocumentId = record.DocumentId,
            Outstanding = record.Outstanding,
            ErrorCode = record.ErrorCode,
            ErrorMessage = record.ErrorMessage,
            ErrorKind = record.ErrorKind,
            PdfPath = record.PdfPath,
        };
    }
}
