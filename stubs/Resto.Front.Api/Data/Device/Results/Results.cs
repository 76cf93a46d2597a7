// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the results of cash register tasks.
namespace Resto.Front.Api.Data.Device.Results
{
    /// <summary>
    /// How a task of the cash register went.
    /// </summary>
    public class PostResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The answer of a processor before the cheque; the default lets the cheque go ahead unchanged.
    /// </summary>
    public class BeforeDoChequeActionResult
    {
    }
}
