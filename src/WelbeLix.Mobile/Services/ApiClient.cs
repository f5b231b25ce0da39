/*
 * Wraps the backend HTTP API for the mobile app. Each public method builds a relative URL, sends
 * one request on a freshly created HttpClient and turns the JSON reply into a shared contract
 * type. Every call except health, login and the D365 diagnostic first asks AppSession for a token
 * and sends it as a Bearer header. Non-success statuses become ApiException, carrying the text
 * from MessageAsync and the status code. The generic GetAsync, PostAsync, PutAsync and DeleteAsync
 * helpers hold that shared pattern and several purchase-order methods delegate to them, while a
 * null JSON body maps to an empty list, a default object or an ApiException depending on the
 * method.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelbeLix.Shared.Contracts;

namespace WelbeLix.Mobile.Services;

/// <summary>
/// The captured session is read only by CreateAuthenticatedClientAsync, which asks it for a token
/// on every authenticated request.
/// </summary>
public sealed class ApiClient(AppSession session)
{
    /// <summary>
    /// Applied to every client from CreateClient. When it elapses, HttpClient throws an
    /// OperationCanceledException while the caller's token is still not cancelled, which is what
    /// the timeout catch filters below detect.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Builds a new client per call and reads ApiSettings.BaseUrl at that moment, so a changed base
    /// URL takes effect on the next request. Relative URLs passed by the methods are resolved
    /// against this base address by standard URI rules.
    /// </summary>
    private HttpClient CreateClient(string? bearerToken = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(ApiSettings.BaseUrl), Timeout = RequestTimeout };
        // A null, empty or whitespace token adds no Authorization header, so the request goes out
        // anonymously.
        if (!string.IsNullOrWhiteSpace(bearerToken)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        return http;
    }

    /// <summary>
    /// Reports reachability as a result value instead of throwing. The flag follows the status
    /// code, and timeouts and transport failures become false results, while cancellation through
    /// the caller's own token still propagates because the filter excludes it.
    /// </summary>
    public async Task<ApiHealthResult> HealthAsync(CancellationToken cancellationToken = default)
    {
        using var client = CreateClient();
        try
        {
            using var response = await client.GetAsync("health", cancellationToken);
            // For example, a 503 reply yields (false, "API returned HTTP 503.").
            return new ApiHealthResult(response.IsSuccessStatusCode, response.IsSuccessStatusCode
                ? "API connection successful."
                : $"API returned HTTP {(int)response.StatusCode}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the cancellation did not come from the caller's token, that is,
            // when the client timeout fired.
            return new ApiHealthResult(false, "API connection timed out after 15 seconds.");
        }
        catch (HttpRequestException ex)
        {
            return new ApiHealthResult(false, "Cannot reach API: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses an anonymous client because no token exists before login. A failed status and a null
    /// body both raise ApiException, and timeouts and transport errors are rewrapped as
    /// ApiException without a status code, so callers catch one exception type apart from their own
    /// cancellation.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string user, string password, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient();
        try
        {
            using var response = await client.PostAsJsonAsync("api/auth/login", new LoginRequest(user, password), cancellationToken);
            // MessageAsync reads the error body before the response is disposed at the end of the
            // method. A 401 without a message field becomes "Invalid user name or password."
            if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
            return await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken)
                   ?? throw new ApiException("The API returned an empty login response.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Login request timed out after 15 seconds. Check API Settings and make sure the API is running.");
        }
        catch (HttpRequestException ex)
        {
            // The base URL is included so the user can see which address was tried.
            throw new ApiException("Cannot connect to the API at " + ApiSettings.BaseUrl + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike login, a null body here yields an empty list rather than an error, so an empty
    /// company picker can mean either no companies or a JSON null.
    /// </summary>
    public async Task<List<CompanyDto>> CompaniesAsync(CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        try
        {
            using var response = await client.GetAsync("api/d365/companies", cancellationToken);
            if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
            return await response.Content.ReadFromJsonAsync<List<CompanyDto>>(cancellationToken) ?? [];
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiException("Loading companies timed out. Check the D365 connection on the API server.");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException("Cannot load companies from the API. " + ex.Message);
        }
    }

    /// <summary>
    /// Uses an anonymous client and reads the body whatever the status, so a failing status that
    /// still carries a diagnostic JSON body is returned as is. Only a null body falls back to a
    /// synthesized result that quotes the status code, e.g. "D365 diagnostic returned HTTP 500."
    /// </summary>
    public async Task<D365DiagnosticDto> D365DiagnosticAsync(CancellationToken cancellationToken = default)
    {
        using var client = CreateClient();
        using var response = await client.GetAsync("api/diagnostics/d365", cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<D365DiagnosticDto>(cancellationToken);
        return result ?? new D365DiagnosticDto(false, false, string.Empty, 0, $"D365 diagnostic returned HTTP {(int)response.StatusCode}.");
    }

    public async Task<DashboardDto> DashboardAsync(string company, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        // GetFromJsonAsync itself throws HttpRequestException on a non-success status, so errors
        // here surface as that type rather than ApiException. A null body gives a dashboard of all
        // zeros.
        return await client.GetFromJsonAsync<DashboardDto>($"api/d365/dashboard?company={Uri.EscapeDataString(company)}", cancellationToken)
               ?? new DashboardDto(0, 0, 0, 0, 0);
    }

    public async Task<List<PurchaseOrderDto>> PurchaseOrdersAsync(string company, string search, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        // A null search becomes an empty string, so the query always contains search=. Both values
        // are escaped, e.g. "A&B" becomes "A%26B" and cannot split the query.
        var url = $"api/d365/purchase-orders?company={Uri.EscapeDataString(company)}&search={Uri.EscapeDataString(search ?? string.Empty)}";
        return await client.GetFromJsonAsync<List<PurchaseOrderDto>>(url, cancellationToken) ?? [];
    }

    public async Task<PurchaseOrderDetailsDto> PurchaseOrderDetailsAsync(string company, string purchaseOrderNumber, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        // The order number sits in the path and is escaped, so "PO/1" becomes "PO%2F1" and stays a
        // single segment.
        using var response = await client.GetAsync($"api/d365/purchase-orders/{Uri.EscapeDataString(purchaseOrderNumber)}?company={Uri.EscapeDataString(company)}", cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<PurchaseOrderDetailsDto>(cancellationToken)
               ?? throw new ApiException("The API returned an empty purchase order response.");
    }



    /// <summary>
    /// Creation is a POST to the purchase-order collection through PostAsync, with the same error
    /// and null-body rules.
    /// </summary>
    public Task<PurchaseOrderWriteResultDto> CreatePurchaseOrderAsync(PurchaseOrderCreateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<PurchaseOrderCreateRequest, PurchaseOrderWriteResultDto>("api/d365/purchase-orders", request, cancellationToken);


    /// <summary>
    /// No PATCH helper exists, so the request message is built by hand. The order number goes into
    /// the path and the whole request object is serialized as the JSON body.
    /// </summary>
    public async Task<PurchaseOrderWriteResultDto> UpdatePurchaseOrderAsync(PurchaseOrderUpdateRequest request, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var message = new HttpRequestMessage(HttpMethod.Patch, $"api/d365/purchase-orders/{Uri.EscapeDataString(request.PurchaseOrderNumber)}") { Content = JsonContent.Create(request) };
        using var response = await client.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<PurchaseOrderWriteResultDto>(cancellationToken) ?? throw new ApiException("The API returned an empty purchase order update response.");
    }

    /// <summary>
    /// The new line is posted to the lines sub-collection of the order named in the request itself.
    /// </summary>
    public Task<PurchaseOrderWriteResultDto> AddPurchaseOrderLineAsync(PurchaseOrderLineCreateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<PurchaseOrderLineCreateRequest, PurchaseOrderWriteResultDto>($"api/d365/purchase-orders/{Uri.EscapeDataString(request.PurchaseOrderNumber)}/lines", request, cancellationToken);

    public async Task<PurchaseOrderWriteResultDto> UpdatePurchaseOrderLineAsync(PurchaseOrderLineUpdateRequest request, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        // LineNumber is formatted with the invariant culture so the separator is always '.', e.g.
        // 2.5 gives "lines/2.5" even under a culture that writes "2,5".
        using var message = new HttpRequestMessage(HttpMethod.Patch, $"api/d365/purchase-orders/{Uri.EscapeDataString(request.PurchaseOrderNumber)}/lines/{request.LineNumber.ToString(CultureInfo.InvariantCulture)}") { Content = JsonContent.Create(request) };
        using var response = await client.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<PurchaseOrderWriteResultDto>(cancellationToken) ?? throw new ApiException("The API returned an empty purchase order line update response.");
    }

    /// <summary>
    /// DELETE sends no body, so company travels in the query string and the line number is
    /// formatted invariantly as in the update.
    /// </summary>
    public Task<PurchaseOrderWriteResultDto> DeletePurchaseOrderLineAsync(string company, string purchaseOrderNumber, decimal lineNumber, CancellationToken cancellationToken = default) =>
        DeleteAsync<PurchaseOrderWriteResultDto>($"api/d365/purchase-orders/{Uri.EscapeDataString(purchaseOrderNumber)}/lines/{lineNumber.ToString(CultureInfo.InvariantCulture)}?company={Uri.EscapeDataString(company)}", cancellationToken);

    /// <summary>
    /// Although the return type is nullable, a null body throws, so a successful call always yields
    /// an object.
    /// </summary>
    public async Task<BarcodeLookupDto?> ResolveBarcodeAsync(string company, string barcode, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.GetAsync($"api/d365/barcode/{Uri.EscapeDataString(barcode)}?company={Uri.EscapeDataString(company)}", cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<BarcodeLookupDto>(cancellationToken)
               ?? throw new ApiException("The API returned an empty barcode response.");
    }

    /// <summary>
    /// These setup lookups go through GetAsync, so a null body throws here, unlike the empty list
    /// returned by PurchaseOrdersAsync.
    /// </summary>
    public Task<List<WarehouseDto>> PurchaseOrderWarehousesAsync(string company, CancellationToken cancellationToken = default) =>
        GetAsync<List<WarehouseDto>>($"api/d365/purchase-order/setup/warehouses?company={Uri.EscapeDataString(company)}", cancellationToken);

    public Task<VendorSetupDto> PurchaseOrderVendorSetupAsync(string company, string vendorAccount, CancellationToken cancellationToken = default) =>
        GetAsync<VendorSetupDto>($"api/d365/purchase-order/setup/vendor/{Uri.EscapeDataString(vendorAccount)}?company={Uri.EscapeDataString(company)}", cancellationToken);

    public Task<ItemLookupDto> ResolvePurchaseOrderItemAsync(string company, string value, CancellationToken cancellationToken = default) =>
        GetAsync<ItemLookupDto>($"api/d365/purchase-order/resolve-item/{Uri.EscapeDataString(value)}?company={Uri.EscapeDataString(company)}", cancellationToken);

    /// <summary>
    /// Uploads a local spreadsheet as the multipart field "file" under its original file name, and
    /// the server returns the parsed rows. File.OpenRead throws before any request is sent if the
    /// path cannot be opened.
    /// </summary>
    public async Task<List<PurchaseOrderImportRowDto>> ReadPurchaseOrderExcelAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var content = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(stream);
        // A generic binary content type is sent, so only the file name carries the extension.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        using var response = await client.PostAsync("api/d365/purchase-order/import/read", content, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<List<PurchaseOrderImportRowDto>>(cancellationToken) ?? [];
    }

    public Task<PurchaseOrderImportValidationResultDto> ValidatePurchaseOrderImportAsync(PurchaseOrderImportValidationRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<PurchaseOrderImportValidationRequest, PurchaseOrderImportValidationResultDto>("api/d365/purchase-order/import/validate", request, cancellationToken);

    public Task<PurchaseOrderImportResultDto> ImportPurchaseOrdersAsync(PurchaseOrderImportRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<PurchaseOrderImportRequest, PurchaseOrderImportResultDto>("api/d365/purchase-order/import/execute", request, cancellationToken);

    /// <summary>
    /// Returns the raw bytes with a file name. The RFC 6266 filename* value is preferred, then the
    /// plain filename, both stripped of quotes. Otherwise a name is built, e.g. company "ABC" gives
    /// "PurchaseOrder_Import_Template_ABC.xlsx".
    /// </summary>
    public async Task<(byte[] bytes, string fileName)> DownloadPurchaseOrderTemplateAsync(string company, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.GetAsync($"api/d365/purchase-order/import/template?company={Uri.EscapeDataString(company)}", cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"')
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? $"PurchaseOrder_Import_Template_{company}.xlsx";
        return (bytes, fileName);
    }


    /// <summary>
    /// This is the shared GET path: an authenticated client, ApiException on a non-success status,
    /// and ApiException on a null body. It is public so callers can reach endpoints that have no
    /// dedicated method.
    /// </summary>
    public async Task<T> GetAsync<T>(string relativeUrl, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.GetAsync(relativeUrl, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
               ?? throw new ApiException("The API returned an empty response.");
    }

    /// <summary>
    /// Serializes the request as the JSON body, with the same status and null-body rules as
    /// GetAsync.
    /// </summary>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(string relativeUrl, TRequest request, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.PostAsJsonAsync(relativeUrl, request, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken)
               ?? throw new ApiException("The API returned an empty response.");
    }

    /// <summary>
    /// This is the PUT counterpart of PostAsync and follows the same error and null-body rules.
    /// </summary>
    public async Task<TResponse> PutAsync<TRequest, TResponse>(string relativeUrl, TRequest request, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.PutAsJsonAsync(relativeUrl, request, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken)
               ?? throw new ApiException("The API returned an empty response.");
    }

    /// <summary>
    /// The server is expected to answer a delete with a JSON body, since a null result raises
    /// ApiException like the other helpers.
    /// </summary>
    public async Task<T> DeleteAsync<T>(string relativeUrl, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.DeleteAsync(relativeUrl, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
               ?? throw new ApiException("The API returned an empty response.");
    }

    /// <summary>
    /// Entity rows come back as generic rows. A null company becomes an empty string, and top is
    /// inserted as given, 100 unless the caller passes another value.
    /// </summary>
    public async Task<List<GenericEntityRowDto>> EntityRowsAsync(string entity, string company, int top = 100, CancellationToken cancellationToken = default)
    {
        using var client = await CreateAuthenticatedClientAsync();
        using var response = await client.GetAsync($"api/d365/entity/{Uri.EscapeDataString(entity)}?company={Uri.EscapeDataString(company ?? string.Empty)}&top={top}", cancellationToken);
        if (!response.IsSuccessStatusCode) throw new ApiException(await MessageAsync(response, cancellationToken), response.StatusCode);
        return await response.Content.ReadFromJsonAsync<List<GenericEntityRowDto>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// A token is fetched from the session on every call. A null or blank token leaves the header
    /// off, so the request is sent unauthenticated.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClientAsync()
    {
        var token = await session.TokenAsync();
        return CreateClient(token);
    }

    /// <summary>
    /// Tries to read the body as a JSON object of string values and return its "message" entry. Any
    /// failure, such as a non-JSON body, an empty body or a non-string value, is swallowed and
    /// falls back to the status mapping. For example, {"message":"PO locked"} gives "PO locked",
    /// while an HTML 404 gives "Server error 404: Not Found".
    /// </summary>
    private static async Task<string> MessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var payload = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>(cancellationToken);
            if (payload?.TryGetValue("message", out var message) == true && !string.IsNullOrWhiteSpace(message)) return message;
        }
        catch { }
        // The 401 text speaks of credentials for every endpoint, including those called with a
        // session token.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Invalid user name or password.",
            HttpStatusCode.ServiceUnavailable => "The API cannot connect to the application database.",
            _ => $"Server error {(int)response.StatusCode}: {response.ReasonPhrase}"
        };
    }
}
