namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.Model
{
    /// <summary>
    /// The kind of invoice the Agent is asked to issue.
    /// </summary>
    internal enum InvoiceKind
    {
        /// <summary>A sale invoice.</summary>
        Sale,

        /// <summary>A prepayment invoice (elolegszamla).</summary>
        Prepayment,

        /// <summary>A final invoice deducting the prepayments (vegszamla).</summary>
        Final,

        /// <summary>A corrective invoice (helyesbitoszamla).</summary>
        Correction
    }
}
