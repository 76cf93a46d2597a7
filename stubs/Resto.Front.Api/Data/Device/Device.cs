// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): cash registers.
namespace Resto.Front.Api.Data.Device
{
    using System;

    /// <summary>
    /// The cash register a cheque task runs on.
    /// </summary>
    public interface ICashRegisterInfo
    {
    }

    /// <summary>
    /// Data of particular kinds of cheques; a refund of products names the order they were sold in.
    /// </summary>
    public class CashRegisterChequeExtensions
    {
        public Guid? PastOrderId { get; set; }

        public int? PastOrderNumber { get; set; }
    }
}
