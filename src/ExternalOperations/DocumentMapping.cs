/*
 * Converts plugin data between three shapes. Buyer and line DTOs from external callers become
 * internal buyer and invoice-line models, and stored invoices become summary or detail DTOs. The
 * two buyer conversions copy the same ten fields in both directions and pass null through.
 * Summaries and details share one field-copying step, so both views report the same header,
 * totals, linkage and retry fields. Details then add the comment, buyer, priced lines and the
 * summaries of the order's documents.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// Maps between the external DTOs and the internal models (and the stored documents).
    /// </summary>
    internal static class DocumentMapping
    {
        /// <summary>
        /// A null buyer returns null instead of throwing; otherwise each field is copied one to
        /// one, with no validation or trimming.
        /// </summary>
        public static BuyerDetails ToBuyer(this InvoiceBuyerData buyer)
        {
            return buyer == null
                ? null
                : new BuyerDetails
                {
                    ClientType = buyer.ClientType,
                    Name = buyer.Name,
                    Country = buyer.Country,
                    Zip = buyer.Zip,
                    City = buyer.City,
                    Address = buyer.Address,
                    Email = buyer.Email,
                    SendEmail = buyer.SendEmail,
                    TaxNumber = buyer.TaxNumber,
                    EuTaxNumber = buyer.EuTaxNumber
                };
        }

        /// <summary>
        /// The inverse of ToBuyer over the same ten fields, so a buyer survives a round trip
        /// unchanged; null maps to null.
        /// </summary>
        public static InvoiceBuyerData ToData(this BuyerDetails buyer)
        {
            return buyer == null
                ? null
                : new InvoiceBuyerData
                {
                    ClientType = buyer.ClientType,
                    Name = buyer.Name,
                    Country = buyer.Country,
                    Zip = buyer.Zip,
                    City = buyer.City,
                    Address = buyer.Address,
                    Email = buyer.Email,
                    SendEmail = buyer.SendEmail,
                    TaxNumber = buyer.TaxNumber,
                    EuTaxNumber = buyer.EuTaxNumber
                };
        }

        /// <summary>
        /// A null sequence yields an empty list rather than null, so callers can always enumerate
        /// the result.
        /// </summary>
        public static List<InvoiceLine> ToLines(this IEnumerable<InvoiceLineData> lines)
        {
            return (lines ?? Enumerable.Empty<InvoiceLineData>())
                .Select(l => new InvoiceLine
                {
                    Name = l.Name,
                    Code = l.Code,
                    Quantity = l.Quantity,
                    Unit = l.Unit,
                    GrossAmount = l.GrossAmount,
                    VatCode = l.VatCode
                })
                .ToList();
        }

        /// <summary>
        /// Because it accepts null, it can serve directly as a Select projection over sequences
        /// that may hold null entries.
        /// </summary>
        public static DocumentSummary ToSummary(this StoredInvoice document)
        {
            return document == null ? null : Fill(new DocumentSummary(), document);
        }

        /// <summary>
        /// Unlike ToSummary, this expects a non-null document. A null Buyer still maps to a null
        /// Buyer through the null-aware ToData extension.
        /// </summary>
        public static DocumentDetails ToDetails(this StoredInvoice document, IEnumerable<StoredInvoice> orderDocuments)
        {
            var details = Fill(new DocumentDetails(), document);
            details.Comment = document.Comment;
            details.Buyer = document.Buyer.ToData();
            // Stored lines carry both their input fields and their computed net unit price, net,
            // VAT and gross amounts.
            details.Lines = document.Lines
                .Select(l => new DocumentLineData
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
                    Gross = l.Gross
                })
                .ToList();
            // Each related document of the order is reduced to its summary form, so no nested
            // lines or buyers are included; a null entry becomes a null summary.
            details.OrderDocuments = orderDocuments.Select(ToSummary).ToList();
            return details;
        }

        /// <summary>
        /// Copies the fields shared by every view onto the passed instance and returns that same
        /// instance. The generic constraint lets ToDetails fill a DocumentDetails without a cast.
        /// </summary>
        private static T Fill<T>(T summary, StoredInvoice document) where T : DocumentSummary
        {
            summary.Id = document.Id;
            summary.Kind = document.Kind;
            summary.Status = document.Status;
            summary.OrderId = document.OrderId;
            summary.OrderNumber = document.OrderNumber;
            summary.ExternalId = document.ExternalId;
            summary.Date = document.Date;
            summary.CreatedAt = document.CreatedAt;
            summary.InvoiceNumber = document.InvoiceNumber;
            summary.PaymentMethod = document.PaymentMethod;
            summary.BuyerName = document.Buyer?.Name;
            // Prefers the domestic tax number and falls back to the EU one only when it is null,
            // so an empty string is kept. Example: with TaxNumber null and EuTaxNumber "X", the
            // result is "X".
            summary.BuyerTaxNumber = document.Buyer?.TaxNumber ?? document.Buyer?.EuTaxNumber;
            summary.NetTotal = document.NetTotal;
            summary.VatTotal = document.VatTotal;
            summary.GrossTotal = document.GrossTotal;
            summary.RelatedInvoiceId = document.RelatedInvoiceId;
            summary.RelatedInvoiceNumber = document.RelatedInvoiceNumber;
            summary.FinalInvoiceId = document.FinalInvoiceId;
            summary.CancelledById = document.CancelledById;
            summary.DuplicateOfId = document.DuplicateOfId;
            summary.Attempts = document.Attempts;
            summary.LastAttemptAt = document.LastAttemptAt;
            summary.AnsweredAt = document.AnsweredAt;
            summary.ErrorCode = document.ErrorCode;
            summary.ErrorMessage = document.ErrorMessage;
            summary.ErrorKind = document.ErrorKind;
            // Only checks whether a path is recorded, not whether the file exists.
            summary.HasPdf = document.PdfPath != null;
            // Pro forma deletions are never offered for retry, even when the stored flag allows
            // it.
            summary.CanRetry = document.CanRetry && document.Kind != DocumentKind.ProFormaDelete;
            // Callers always get the storage's fixed limit, whatever the stored document holds.
            summary.MaxAttempts = InvoiceStorage.MaxAttempts;
            return summary;
        }
    }
}
