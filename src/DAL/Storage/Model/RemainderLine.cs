namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// Egy tétel aktuális maradéka.
    /// </summary>
    internal class RemainderLine
    {
        /// <summary>A tétel neve.</summary>
        public string Name { get; set; }

        /// <summary>A cikkszám.</summary>
        public string Code { get; set; }

        /// <summary>Az egység.</summary>
        public string Unit { get; set; }

        /// <summary>Az ÁFA-kulcs.</summary>
        public string VatCode { get; set; }

        /// <summary>A nettó egységár.</summary>
        public decimal NetUnitPrice { get; set; }

        /// <summary>A mennyiség.</summary>
        public decimal Quantity { get; set; }

        /// <summary>A nettó összege.</summary>
        public decimal Net { get; set; }

        /// <summary>Az ÁFA összege.</summary>
        public decimal Vat { get; set; }

        /// <summary>A bruttó összege.</summary>
        public decimal Gross { get; set; }
    }
}
