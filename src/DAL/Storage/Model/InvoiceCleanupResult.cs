namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Storage.Model
{
    /// <summary>
    /// A bizonylatok takarításának az eredménye.
    /// </summary>
    internal class InvoiceCleanupResult
    {
        /// <summary>A rendelések száma.</summary>
        public int Orders { get; set; }

        /// <summary>A bizonylatok száma.</summary>
        public int Documents { get; set; }

        /// <summary>A sorok száma.</summary>
        public int Lines { get; set; }

        /// <summary>A megtartott rendelések száma.</summary>
        public int KeptOrders { get; set; }

        /// <summary>A kapcsolt rendelések száma.</summary>
        public int LinkedOrders { get; set; }

        /// <summary>A nyitott rendelések száma.</summary>
        public int OpenOrders { get; set; }

        /// <summary>Az ellenőrizetlen rendelések száma.</summary>
        public int UncheckedOrders { get; set; }
    }
}
