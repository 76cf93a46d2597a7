namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities
{
    /// <summary>
    /// The kind of a stored document. Stored as its number in the Kind column, so the values of
    /// the members must never change.
    /// </summary>
    internal enum DocumentKind
    {
        /// <summary>A sale invoice.</summary>
        Sale = 0,

        /// <summary>A prepayment invoice.</summary>
        Prepayment = 1,

        /// <summary>A final invoice deducting the prepayments of its order.</summary>
        Final = 2,

        /// <summary>A corrective invoice of an earlier invoice.</summary>
        Correction = 3,

        /// <summary>A reversal (storno) of an earlier invoice.</summary>
        Reverse = 4,

        /// <summary>A pro forma invoice.</summary>
        ProForma = 5,

        /// <summary>The deletion of a pro forma invoice.</summary>
        ProFormaDelete = 6
    }
}
