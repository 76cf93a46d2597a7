// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): products and units.
namespace Resto.Front.Api.Data.Common
{
    using System;

    /// <summary>
    /// A product (or service) of the menu.
    /// </summary>
    public interface IProduct
    {
        Guid Id { get; }

        string Name { get; }

        /// <summary>
        /// The product's article number.
        /// </summary>
        string Number { get; }

        IMeasuringUnit MeasuringUnit { get; }
    }

    public interface IMeasuringUnit
    {
        string Name { get; }
    }
}
