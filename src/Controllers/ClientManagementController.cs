/*
 * Exposes authenticated HTTP endpoints under api/v1/management/client that list clients, look up a
 * tenant by code, onboard a client, update a client and set its purchased licenses. Each action
 * turns route or body data into a MediatR query or command, sends it, and gets back a response
 * object with an IsError flag. On success the status name is written into HttpStatusCode and the
 * response is returned with 200. On failure most actions go through ProcessErrorResult, which
 * picks the HTTP status from the first error's code; onboarding instead answers 400 for any error.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ServiceRegister.Attributes;
using cyvitix.services.core.Enum.V1;
using cyvitix.services.core.Models;
using cyvitix.services.core.Models.Responses.Base;
using cyvitix.services.management.ClientManagementFeature.CreateClient;
using cyvitix.services.management.ClientManagementFeature.GetClients;
using cyvitix.services.management.ClientManagementFeature.GetTenantDetailsByTenantCode;
using cyvitix.services.management.ClientManagementFeature.OnboardNewClient;
using cyvitix.services.management.ClientManagementFeature.SetPurchasedLicenseInfoFeature;
using cyvitix.services.management.ClientManagementFeature.UpdateClient;

namespace cyvitix.services.host.Controllers
{
    /// <summary>
    /// Class-level [Authorize] makes every action below require an authenticated caller, and
    /// [Produces] fixes JSON as the response format.
    /// </summary>
    [Produces("application/json")]
    [Route("api/v1/management/client")]
    [Authorize]
    public class ClientManagementController : Controller
    {
        /// <summary>
        /// Single dispatcher used by every action; the controller keeps no other state, so the work
        /// of each request is done by the handler behind the mediator.
        /// </summary>
        private readonly IMediator _mediator;

        public ClientManagementController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// This operation is to get the Clients
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(GetClientsResponse), 200)]
        [ProducesResponseType(typeof(GetClientsResponse), 400)]
        [ProducesResponseType(typeof(GetClientsResponse), 500)]
        [ProducesResponseType(typeof(GetClientsResponse), 401)]
        public async Task<IActionResult> GetClients()
        {
            // The query is sent with no fields set.
            var response = await _mediator.Send(new GetClientsQuery()).ConfigureAwait(false);

            // On error the handler's response is passed on as the body, with only its
            // HttpStatusCode filled in by ProcessErrorResult.
            if (response.IsError)
            {
                return await ProcessErrorResult(response).ConfigureAwait(false);
            }

            // HttpStatusCode is a string holding the enum member name, so this writes "OK", not
            // "200".
            response.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(response);
        }

        /// <summary>
        /// Gets the Tenant by their code
        /// </summary>
        [HttpGet("tenant/{tenantCode}")]
        [ProducesResponseType(typeof(GetTenantDetailsByTenantCodeResponse), 200)]
        [ProducesResponseType(typeof(GetTenantDetailsByTenantCodeResponse), 400)]
        [ProducesResponseType(typeof(GetTenantDetailsByTenantCodeResponse), 500)]
        [ProducesResponseType(typeof(GetTenantDetailsByTenantCodeResponse), 401)]
        public async Task<IActionResult> GetByTenantCode(string tenantCode)
        {
            // tenantCode comes straight from the route segment after tenant/, and no format check
            // is done here, so unknown codes are left to the handler.
            GetTenantDetailsByTenantCodeQuery query = new GetTenantDetailsByTenantCodeQuery
            {
                TenantCode = tenantCode
            };

            var response = await _mediator.Send(query).ConfigureAwait(false);

            if (response.IsError)
            {
                return await ProcessErrorResult(response).ConfigureAwait(false);
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(response);
        }

        /// <summary>
        /// This operation is to onboard a new client
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(OnboardResponse), 200)]
        [ProducesResponseType(typeof(OnboardResponse), 400)]
        [ProducesResponseType(typeof(OnboardResponse), 500)]
        [ProducesResponseType(typeof(OnboardResponse), 401)]
        public async Task<IActionResult> OnboardNewClient([FromBody] OnboardRequest onboardRequest)
        {
            // Copies the body field by field into the command, so a field added to OnboardRequest
            // reaches the handler only if it is also copied here.
            OnboardCommand onboardCommand = new OnboardCommand
            {
                TenantCode = onboardRequest.TenantCode,
                CRMDetails = onboardRequest.CRMDetails,
                Name = onboardRequest.Name,
                Description = onboardRequest.Description,
                ApplicationUrl = onboardRequest.ApplicationUrl,
                VoipDetails = onboardRequest.VoipDetails,
                PurchasedLicenses = onboardRequest.PurchasedLicenses,
                Email = onboardRequest.Email,
                FirstName = onboardRequest.FirstName,
                LastName = onboardRequest.LastName,
            };

            var response = await _mediator.Send(onboardCommand).ConfigureAwait(false);

            // Onboarding does not use ProcessErrorResult: any error, including a not-found or
            // internal one, is reported as 400 with "BadRequest" in HttpStatusCode.
            if (response.IsError)
            {
                response.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(response);
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(response);
        }

        /// <summary>
        /// This operation is to update the existing client
        /// </summary>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(UpdateClientResponse), 200)]
        [ProducesResponseType(typeof(UpdateClientResponse), 400)]
        [ProducesResponseType(typeof(UpdateClientResponse), 500)]
        [ProducesResponseType(typeof(UpdateClientResponse), 401)]
        public async Task<IActionResult> UpdateClient(string id, [FromForm] UpdateClientRequest updateClientRequest)
        {
            // Bound from form data rather than JSON so the request can carry the ClientLogo file,
            // passed on as LogoFile; the id comes from the route, not the form.
            UpdateClientCommand command = new UpdateClientCommand
            {
                Id = id,
                LogoFile = updateClientRequest.ClientLogo,
                VoipRegionId = updateClientRequest.VoipRegionId,
                VoipSubAccountId = updateClientRequest.VoipSubAccountId,
                VoipSubAccountToken = updateClientRequest.VoipSubAccountToken,
                VoipSubAccountAppId = updateClientRequest.VoipSubAccountAppId,
                CostMarkupInDollar = updateClientRequest.CostMarkupInDollar,
                DefaultCurrencyCode = updateClientRequest.DefaultCurrencyCode,
                SipEndpoint = updateClientRequest.SipEndpoint,
                SipProvider = updateClientRequest.SipProvider,
                SipRealm = updateClientRequest.SipRealm,
                ApplicationUrl = updateClientRequest.ApplicationUrl,
                AuthorizedDomains = updateClientRequest.AuthorizedDomains,
            };

            var response = await _mediator.Send(command).ConfigureAwait(false);

            if (response.IsError)
            {
                return await ProcessErrorResult(response).ConfigureAwait(false);
            }

            response.HttpStatusCode = HttpStatusCode.OK.ToString();

            return Ok(response);
        }

        /// <summary>
        /// This Operation is used to set the purchased licenses to client
        /// </summary>
        [HttpPut("{id}/licenses")]
        [ProducesResponseType(typeof(UpdateClientResponse), 200)]
        [ProducesResponseType(typeof(UpdateClientResponse), 400)]
        [ProducesResponseType(typeof(UpdateClientResponse), 500)]
        [ProducesResponseType(typeof(UpdateClientResponse), 401)]
        public async Task<IActionResult> SetPurchasedLicenseInfo(string id, [FromBody] SetPurchasedLicenseInfoRequest setPurchasedLicenseInfoRequest)
        {
            // Rejects the request before any handler runs when the list is null or any license
            // name fails a case-insensitive parse into the datastore's LicenseType enum. A null
            // Name is replaced by an empty string, which never parses, so it is rejected too. A
            // name that differs from a member name only in letter case passes.
            if (setPurchasedLicenseInfoRequest.PurchasedLicenses == null || setPurchasedLicenseInfoRequest.PurchasedLicenses.Any(p => !Enum.TryParse(p.Name ?? "", true, out CYVITIX.Service.Datastore.Postgres.Enums.LicenseType licenseType)))
            {
                // Builds the 400 body here with an ArgumentException error code instead of going
                // through ProcessErrorResult, so HttpStatusCode is not set on this path.
                var errorResponse = new CreateClientResponse(
                 new cyvitix.services.core.Models.Error
                 {
                     Title = "Argument Exception.",
                     Details = "License Type in purchased licenses is invalid.",
                     ErrorCode = ErrorCodes.ArgumentException.ToString()
                 });
                return BadRequest(errorResponse);
            }
            // The license list is passed on as received; only the names were checked above.
            var command = new cyvitix.services.management.ClientManagementFeature.SetPurchasedLicenseInfoFeature.SetPurchasedLicenseInfoCommand
            {
                Id = id,
                PurchasedLicenses = setPurchasedLicenseInfoRequest.PurchasedLicenses,
            };

            var response = await _mediator.Send(command).ConfigureAwait(false);

            if (response.IsError)
            {
                return await ProcessErrorResult(response).ConfigureAwait(false);
            }
            response.HttpStatusCode = HttpStatusCode.OK.ToString();
            return Ok(response);
        }


        /// <summary>
        /// Chooses the HTTP result from the first entry in Errors only, so an error response must
        /// carry at least one error. The code string is parsed by enum name: InternalServerError
        /// gives 500, DataNotFoundError gives 404, ArgumentException gives 400 and Unauthorized
        /// gives 401. Any other code falls back to 400. Each branch writes the matching status name
        /// into result.HttpStatusCode before returning.
        /// </summary>
        private async Task<IActionResult> ProcessErrorResult<T>(Response<T> result)
        {
            // The TryParse result is ignored; when parsing fails, errorCode holds the enum's zero
            // value, which then goes through the same comparisons.
            Enum.TryParse<ErrorCodes>(result.Errors[0].ErrorCode, out ErrorCodes errorCode);

            if (errorCode == ErrorCodes.InternalServerError)
            {
                result.HttpStatusCode = HttpStatusCode.InternalServerError.ToString();
                return StatusCode(StatusCodes.Status500InternalServerError, result);
            }

            if (errorCode == ErrorCodes.DataNotFoundError)
            {
                result.HttpStatusCode = HttpStatusCode.NotFound.ToString();
                return NotFound(result);
            }

            if (errorCode == ErrorCodes.ArgumentException)
            {
                result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
                return BadRequest(result);
            }

            if (errorCode == ErrorCodes.Unauthorized)
            {
                result.HttpStatusCode = HttpStatusCode.Unauthorized.ToString();
                // The 401 is sent without a body, so result is not serialized on this branch.
                return Unauthorized();
            }

            // Fallback for every code not matched above.
            result.HttpStatusCode = HttpStatusCode.BadRequest.ToString();
            return BadRequest(result);
        }
    }
}
