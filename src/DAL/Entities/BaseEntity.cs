using System.ComponentModel.DataAnnotations;

namespace Resto.Front.Api.SzamlazzInvocePlugin.DAL.Entities
{
    /// <summary>
    /// Az entitások alaposztálya.
    /// </summary>
    /// <typeparam name="TKey">Az azonosító típusa.</typeparam>
    internal class BaseEntity<TKey>
    {
        /// <summary>
        /// Az azonosítója.
        /// </summary>
        [Key]
        public TKey Id { get; set; }
    }
}
