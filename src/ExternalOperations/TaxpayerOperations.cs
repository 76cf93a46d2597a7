/*
 * Looks up a taxpayer by tax number through the Szamlazz agent API and flattens the answer into a
 * QueryTaxpayerResponse. The success flag and error fields are always copied. When the query
 * fails, the response carries only those fields. When it succeeds, it also gets validity, name, a
 * hyphenated tax number and one chosen address split into country, postal code, city and a street
 * line.
 */
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations.DTO;
using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz;
using Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz.DTO;
using System;
using System.Linq;

namespace Resto.Front.Api.SzamlazzInvocePlugin.ExternalOperations;

/// <summary>
/// Implementation of <see cref="ITaxpayerOperations"/> — taxpayer lookup over the agent.
/// </summary>
internal class TaxpayerOperations : ITaxpayerOperations
{
    private const string SeatAddressType = "HQ";
    private const string NotApplicable = "N/A";

    private readonly IServiceProvider _services;
    private readonly IRequestFactory _requestFactory;

    public TaxpayerOperations(IServiceProvider services, IRequestFactory requestFactory)
    {
        _services = services;
        _requestFactory = requestFactory;
    }

    /// <summary>
    /// The API is resolved from the service provider on each access, not in the constructor.
    /// </summary>
    private ISzamlazzAPI Api => _services.GetRequiredService<ISzamlazzAPI>();

    public QueryTaxpayerResponse QueryTaxpayer(QueryTaxpayerRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var query = _requestFactory.CreateTaxpayerQuery(request.TaxNumber);
        var queryResponse = Api.QueryTaxpayer(query);

        var response = new QueryTaxpayerResponse
        {
            IsSuccess = queryResponse.IsSuccess,
            ErrorCode = queryResponse.ErrorCode,
            ErrorMessage = queryResponse.ErrorMessage,
            ErrorKind = queryResponse.ErrorKind
        };

        // On failure the body is not read.
        if (!queryResponse.IsSuccess)
        {
            return response;
        }

        var taxpayerXml = queryResponse.Body;
        response.IsValid = taxpayerXml.TaxpayerValidity;
        response.Name = taxpayerXml.TaxpayerData?.Name.TrimToNull();
        response.TaxNumber = FormatTaxNumber(taxpayerXml.TaxpayerData?.TaxNumber);

        // Prefers the address typed "HQ", falls back to the first address, and is null when there
        // are none or no taxpayer data.
        var address =
            taxpayerXml.TaxpayerData?.Addresses?.FirstOrDefault(a => a.Type == SeatAddressType)
            ?? taxpayerXml.TaxpayerData?.Addresses?.FirstOrDefault();
        if (address?.Address != null)
        {
            var resolved = address.Address;
            response.CountryCode = resolved.CountryCode.TrimToNull();
            response.PostalCode = resolved.PostalCode.TrimToNull();
            response.City = resolved.City.TrimToNull();
            response.Address = FormatAddress(resolved);
        }

        return response;
    }

    private static string FormatTaxNumber(TaxNumberDetail detail)
    {
        // All three parts must be present after TrimToNull, or the result is null; for example
        // "12345678", "2" and "42" give "12345678-2-42".
        var parts = new[] { detail?.TaxpayerId, detail?.VatCode, detail?.CountyCode }
            .Select(p => p.TrimToNull())
            .ToArray();
        return parts.Any(p => p == null) ? null : string.Join("-", parts);
    }

    private static string FormatAddress(TaxpayerAddress address)
    {
        var parts = new[]
        {
            address.StreetName, address.PublicPlaceCategory, address.Number,
            address.Building, address.Staircase, address.Floor, address.Door
        };

        // Empty parts and the literal "N/A" are dropped, so "Fő", "utca", "1" followed by four
        // "N/A" parts give "Fő utca 1".
        var line = string.Join(" ", parts.Select(p => p.TrimToNull())
            .Where(p => p != null && p != NotApplicable));

        // If every part was dropped, the joined line is empty and comes back as null.
        return line.TrimToNull();
    }
}
