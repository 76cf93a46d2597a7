// Stand-in of the Számlázz.hu Agent: a document it issued, as its query answers it (the szamla tree) and as
// its PDF (a hand-written one-page PDF 1.4).
namespace SzamlazzAgent
{
    using System.Globalization;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>An issued document, kept in memory by the server.</summary>
    internal class AgentDocument
    {
        public long Id { get; set; }
        public string Number { get; set; }
        /// <summary>The prefix its number was counted in; a storno is counted in its invoice's.</summary>
        public string NumberPrefix { get; set; }
        /// <summary>SZ sale, ES prepayment, VS final, HS corrective, SS storno.</summary>
        public string Type { get; set; }
        /// <summary>The reversed, corrected or prepayment invoice's number.</summary>
        public string Related { get; set; }
        public DateTime Date { get; set; }
        public string PaymentMethod { get; set; }
        public string Currency { get; set; }
        public string OrderNumber { get; set; }
        public string ExternalId { get; set; }
        public bool Paid { get; set; }
        public string BuyerName { get; set; }
        public string BuyerZip { get; set; }
        public string BuyerCity { get; set; }
        public string BuyerAddress { get; set; }
        public string BuyerTaxNumber { get; set; }
        public List<AgentItem> Items { get; set; }

        public decimal Net => Items.Sum(i => i.Net);
        public decimal Vat => Items.Sum(i => i.Vat);
        public decimal Gross => Items.Sum(i => i.Gross);
        public decimal Outstanding => Paid ? 0m : Gross;

        /// <summary>The szamla tree of the query answer.</summary>
        public XElement ToXml(bool withPdf)
        {
            XNamespace ns = "http://www.szamlazz.hu/szamla";
            XElement Amounts(string name, decimal net, decimal vat, decimal gross)
                => new XElement(ns + name, Amount(ns + "netto", net), Amount(ns + "afa", vat), Amount(ns + "brutto", gross));

            return new XElement(ns + "szamla",
                new XElement(ns + "alap",
                    new XElement(ns + "id", Id),
                    new XElement(ns + "szamlaszam", Number),
                    new XElement(ns + "tipus", Type),
                    Related == null ? null : new XElement(ns + "hivszamlaszam", Related),
                    new XElement(ns + "kelt", Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    new XElement(ns + "fizmod", PaymentMethod),
                    OrderNumber == null ? null : new XElement(ns + "rendelesszam", OrderNumber),
                    new XElement(ns + "devizanem", Currency)),
                new XElement(ns + "vevo",
                    new XElement(ns + "nev", BuyerName),
                    BuyerTaxNumber == null ? null : new XElement(ns + "adoszam", BuyerTaxNumber)),
                new XElement(ns + "tetelek", Items.Select(i => new XElement(ns + "tetel",
                    new XElement(ns + "nev", i.Name),
                    Amount(ns + "mennyiseg", i.Quantity),
                    Amount(ns + "nettoegysegar", i.NetUnitPrice),
                    new XElement(ns + "afakulcs", i.VatCode),
                    Amount(ns + "netto", i.Net),
                    Amount(ns + "afa", i.Vat),
                    Amount(ns + "brutto", i.Gross)))),
                new XElement(ns + "osszegek", Amounts("totalossz", Net, Vat, Gross)),
                withPdf ? new XElement(ns + "pdf", Convert.ToBase64String(ToPdf())) : null);
        }

        /// <summary>A one-page PDF with the document's number, buyer and total.</summary>
        public byte[] ToPdf()
        {
            // Unlike an invoice PDF from the Agent, this one has no item lines, seller or VAT
            // breakdown; it carries only these six lines.
            var lines = new[]
            {
                $"Szamla {Number} ({Type})",
                $"Kelt: {Date:yyyy-MM-dd}",
                $"Vevo: {BuyerName}",
                $"{BuyerZip} {BuyerCity}, {BuyerAddress}",
                $"Netto: {Net.ToString("0.##", CultureInfo.InvariantCulture)} {Currency}",
                $"Brutto: {Gross.ToString("0.##", CultureInfo.InvariantCulture)} {Currency}"
            };
            var content = "BT /F1 12 Tf 16 TL 50 800 Td\n" + string.Concat(lines.Select(l => $"({PdfText(l)}) '\n")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };

            // all ASCII, so a char offset is a byte offset
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static XElement Amount(XName name, decimal value) => new XElement(name, XmlConvert.ToString(value));

        /// <summary>A PDF string literal's text: accents dropped, other non-ASCII as '?', delimiters escaped.</summary>
        private static string PdfText(string text)
        {
            var plain = new StringBuilder();
            foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                if (c == '(' || c == ')' || c == '\\')
                    plain.Append('\\');
                plain.Append(c < 32 || c > 126 ? '?' : c);
            }

            return plain.ToString();
        }
    }

    /// <summary>A line of a document.</summary>
    internal class AgentItem
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public string Unit { get; set; }
        public decimal NetUnitPrice { get; set; }
        public string VatCode { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Gross { get; set; }
    }
}
