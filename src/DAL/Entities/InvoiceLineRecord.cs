using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities
{
    /// <summary>
    /// Egy számlatétel tárolt rekordja.
    /// </summary>
    [Table("InvoiceLines")]
    internal class InvoiceLineRecord : BaseEntity<int>
    {
        /// <summary>A név legnagyobb hossza.</summary>
        public const int NameLength = 255;

        /// <summary>A cikkszám legnagyobb hossza.</summary>
        public const int CodeLength = 50;

        /// <summary>A mértékegység legnagyobb hossza.</summary>
        public const int UnitLength = 50;

        /// <summary>Az ÁFA-kulcs legnagyobb hossza.</summary>
        public const int VatCodeLength = 20;

        /// <summary>A számla azonosítója.</summary>
        public int InvoiceId { get; set; }

        /// <summary>A számla.</summary>
        [ForeignKey("InvoiceId")]
        public InvoiceRecord Invoice { get; set; }

        /// <summary>A tétel sorszáma.</summary>
        public int Position { get; set; }

        /// <summary>A tétel neve.</summary>
        [MaxLength(NameLength)]
        public string Name { get; set; }

        /// <summary>A cikkszám.</summary>
        [MaxLength(CodeLength)]
        public string Code { get; set; }

        /// <summary>A mennyiség.</summary>
        public decimal Quantity { get; set; }

        /// <summary>A mértékegység.</summary>
        [MaxLength(UnitLength)]
        public string Unit { get; set; }

        /// <summary>A bruttó összeg.</summary>
        public decimal GrossAmount { get; set; }

        /// <summary>Az ÁFA-kulcs.</summary>
        [MaxLength(VatCodeLength)]
        public string VatCode { get; set; }

        /// <summary>A nettó egységár.</summary>
        public decimal NetUnitPrice { get; set; }

        /// <summary>A nettó tételösszeg.</summary>
        public decimal Net { get; set; }

        /// <summary>Az ÁFA tételösszeg.</summary>
        public decimal Vat { get; set; }

        /// <summary>A bruttó tételösszeg.</summary>
        public decimal Gross { get; set; }
    }
}
