// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): helpers over the operation service.
namespace Resto.Front.Api.Extensions
{
    using System;

    using Resto.Front.Api.Data.Orders;

    public static class OperationServiceExtensions
    {
        /// <summary>
        /// The order; throws when the front knows none with that id.
        /// </summary>
        public static IOrder GetOrderById(this IOperationService operationService, Guid orderId)
        {
            return operationService.TryGetOrderById(orderId)
                   ?? throw new InvalidOperationException($"Order {orderId} is not found");
        }
    }
}
