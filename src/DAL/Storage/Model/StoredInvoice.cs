using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// A tárolt bizonylat.
    /// </summary>
    internal class StoredInvoice
    {
        /// <summary>Az azonosítója.</summary>
        public int Id { get; set; }

        /// <summary>A bizonylat fajtája.</summary>
        public DocumentKind Kind { get; set; }

        /// <summary>Az állapota.</summary>
        public DocumentStatus Status { get; set; }

        /// <summary>A rendelés azonosítója.</summary>
        public Guid OrderId { get; set; }

        /// <summary>A rendelés sorszáma.</summary>
        public string OrderNumber { get; set; }

        /// <summary>A külső bizonylatazonosító.</summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Amikor rögzítették.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>A bizonylat kelte.</summary>
        public DateTime Date { get; set; }

        /// <summary>A fizetési mód.</summary>
        public string PaymentMethod { get; set; }

        /// <summary>A megjegyzés.</summary>
        public string Comment { get; set; }

        /// <summary>A vevő adatai.</summary>
        public BuyerDetails Buyer { get; set; }

        /// <summary>A számlatételei.</summary>
        public List<StoredInvoiceLine> Lines { get; set; } = new List<StoredInvoiceLine>();

        /// <summary>A bizonylat nettó összege.</summary>
        public decimal NetTotal { get; set; }

        /// <summary>A bizonylat ÁFA-tartalma.</summary>
        public decimal VatTotal { get; set; }

        /// <summary>A bizonylat bruttó összege.</summary>
        public decimal GrossTotal { get; set; }

        /// <summary>Az előirat vagy javított bizonylat Id-je.</summary>
        public int? RelatedInvoiceId { get; set; }

        /// <summary>Az előirat vagy javított bizonylat sorszáma.</summary>
        public string RelatedInvoiceNumber { get; set; }

        /// <summary>A lezáró végszámla Id-je.</summary>
        public int? FinalInvoiceId { get; set; }

        /// <summary>A sztornó Id-je.</summary>
        public int? CancelledById { get; set; }

        /// <summary>Javították-e.</summary>
        public bool IsCorrected { get; set; }

        /// <summary>Annak a bizonylatnak az Id-je, amelynek ez a másolata.</summary>
        public int? DuplicateOfId { get; set; }

        /// <summary>Hányszor próbálkoztunk.</summary>
        public int Attempts { get; set; }

        /// <summary>Az utolsó próbálkozás.</summary>
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>Amikor a számlázz.hu válaszolt.</summary>
        public DateTime? AnsweredAt { get; set; }

        /// <summary>A kiállított bizonylat sorszáma.</summary>
        public string InvoiceNumber { get; set; }

        /// <summary>A számlázz.hu bizonylatazonosítója.</summary>
        public long? DocumentId { get; set; }

        /// <summary>A fennálló tartozás.</summary>
        public decimal? Outstanding { get; set; }

        /// <summary>A hibakód, ha nem sikerült.</summary>
        public int? ErrorCode { get; set; }

        /// <summary>A hiba szövege, ha nem sikerült.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>A hiba típusa.</summary>
        public AgentErrorKind ErrorKind { get; set; }

        /// <summary>A pdf elérési útja.</summary>
        public string PdfPath { get; set; }

        /// <summary>Ki van-e állítva a bizonylat.</summary>
        public bool IsIssued => Status == DocumentStatus.Success || Status == DocumentStatus.Corrected;

        /// <summary>Kiállított vagy függőben lévő-e a bizonylat.</summary>
        public bool IsActive => IsIssued || Status == DocumentStatus.Pending;

        /// <summary>Újra próbálható-e a kiállítás.</summary>
        public bool CanRetry => (Status == DocumentStatus.Pending || Status == DocumentStatus.Error) && Attempts < InvoiceStorage.MaxAttempts;

        /// <summary>
        /// Vissza lehet-e vonni a bizonylatot.
        /// </summary>
        public bool CanBeReversed => IsIssued && !IsCorrected &&
            (Kind == DocumentKind.Sale || Kind == DocumentKind.Prepayment || Kind == DocumentKind.ProForma);

        /// <summary>A sorai ÁFA-kulcsonként összesítve.</summary>
        public List<VatAmounts> VatTotals =>
            VatAmounts.Sum(Lines.Select(l => (l.VatCode, l.Net, l.Vat, l.Gross)));

        /// <summary>
        /// A számlázz.hu-s bizonylattá alakítja.
        /// </summary>
        /// <returns>A számla.</returns>
        /// <exception cref="InvalidOperationException">Ha a fajtája nem xmlszámla bizonylat.</exception>
        public InvoiceDocument ToDocument()
        {
            // Only these four kinds map to a service document.
            InvoiceKind kind;
            switch (Kind)
            {
                case DocumentKind.Sale: kind = InvoiceKind.Sale; break;
                case DocumentKind.Prepayment: kind = InvoiceKind.Prepayment; break;
                case DocumentKind.Final: kind = InvoiceKind.Final; break;
                case DocumentKind.Correction: kind = InvoiceKind.Correction; break;
                // ProForma and any kind added later throw here, so such documents must never be
                // sent through this method.
                default:
                    throw new InvalidOperationException(string.Format("{0} is not an xmlszamla document", Kind));
            }

            // Each line is copied into a new InvoiceLine in a new list, so later changes to the
            // stored lines do not reach the built document. Only the gross amount is passed on per
            // line; NetUnitPrice, Net and Vat are not. Status, totals and Ids are left out as
            // well.
            return new InvoiceDocument
            {
                Kind = kind,
                ExternalId = ExternalId,
                OrderNumber = OrderNumber,
                Date = Date,
                PaymentMethod = PaymentMethod,
                RelatedInvoiceNumber = RelatedInvoiceNumber,
                Comment = Comment,
                Buyer = Buyer,
                Lines = Lines.Select(l => new InvoiceLine
                {
                    Name = l.Name,
                    Code = l.Code,
                    Quantity = l.Quantity,
                    Unit = l.Unit,
                    GrossAmount = l.GrossAmount,
                    VatCode = l.VatCode
                }).ToList()
            };
        }
    }
}
