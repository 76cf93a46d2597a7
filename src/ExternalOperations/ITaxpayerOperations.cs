using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations
{
    /// <summary>
    /// The taxpayer lookup on the main terminal, behind the external operation of the same name.
    /// </summary>
    internal interface ITaxpayerOperations
    {
        /// <summary>Looks a Hungarian tax number up through the Agent.</summary>
        QueryTaxpayerResponse QueryTaxpayer(QueryTaxpayerRequest request);
    }
}
