/*
 * Maps HTTP responses from a remote API onto typed results or exceptions, and runs requests with
 * an authenticated HttpClient, retrying when authentication fails. Derived clients supply a
 * factory that takes a flag asking for a renewed ticket. PerformActionWithRetry calls that factory
 * and hands the client to a payload. When the payload passes its response to ReadResponse,
 * ReadResponseString or CheckResponse, a 401 becomes AuthenticationException, the only exception
 * the retry loops catch, so a rejected ticket leads to another attempt with renewal requested.
 * Other failing statuses become CommunicationException, UnauthorizedAccessException,
 * ValidationException or a plain Exception, which reach the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading.Tasks;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Cam.DataService.ValteRia.Properties;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal abstract class ApiClientBase
    {
        /// <summary>
        /// Called with false on a first attempt and with true after an AuthenticationException,
        /// when a renewed OAuth2 ticket is wanted; it returns the client used for that one attempt.
        /// </summary>
        protected readonly Func<bool, HttpClient> GetAuthenticatedClientFunc;

        protected ApiClientBase(Func<bool, HttpClient> getAuthenticatedClientFunc)
        {
            this.GetAuthenticatedClientFunc = getAuthenticatedClientFunc;
        }

        /// <summary>
        /// Deserializes a successful body into TResult via ReadAsAsync; on failure requestUri is
        /// used only in the not-found message, and the checks below decide which exception type the
        /// caller sees.
        /// </summary>
        protected async Task<TResult> ReadResponse<TResult>(HttpResponseMessage response, Uri requestUri)
        {
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<TResult>();
            }

            // A 404 is reported as a communication failure naming the URI, formatted from the
            // ApiEndpointNotFound resource.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new CommunicationException(
                    String.Format(Resources.ApiEndpointNotFound, requestUri));
            }

            // A 401 maps to AuthenticationException, the type the PerformActionWithRetry loops
            // catch to retry with a renewed ticket; changing this type would stop those retries.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException(response.ReasonPhrase);
            }

            // A 403 maps to UnauthorizedAccessException, which the retry loops do not catch, so it
            // reaches the caller at once.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(response.ReasonPhrase);
            }

            // A 400 body is read as a ValidationResult; if that read succeeds, the result is
            // thrown wrapped in ValidationException.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                try
                {
                    var validationResult = await response.Content.ReadAsAsync<ValidationResult>();
                    throw new ValidationException(validationResult);
                }
                catch (ValidationException)
                {
                    // Rethrown so the ValidationException built just above is not swallowed by the
                    // general catch that follows.
                    throw;
                }
                catch (Exception)
                {
                    // Ignore exceptions during ReadAsAsync<ValidationResult>(), because when it does not work,
                    // the code should continue after the if-statement, anyway.
                }
            }

            // Any other non-success status, and a 400 whose body could not be read, ends here with
            // the reason phrase as the message.
            throw new Exception(response.ReasonPhrase);
        }

        /// <summary>
        /// Same status mapping as the generic ReadResponse, but a successful body is returned as
        /// raw bytes.
        /// </summary>
        protected async Task<byte[]> ReadResponse(HttpResponseMessage response, Uri requestUri)
        {
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsByteArrayAsync();
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new CommunicationException(
                    String.Format(Resources.ApiEndpointNotFound, requestUri));
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                try
                {
                    var validationResult = await response.Content.ReadAsAsync<ValidationResult>();
                    throw new ValidationException(validationResult);
                }
                catch (ValidationException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Ignore exceptions during ReadAsAsync<ValidationResult>(), because when it does not work,
                    // the code should continue after the if-statement, anyway.
                }
            }

            throw new Exception(response.ReasonPhrase);
        }

        /// <summary>
        /// Same status mapping, returning a successful body as text without deserialization.
        /// </summary>
        protected async Task<string> ReadResponseString(HttpResponseMessage response, Uri requestUri)
        {
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new CommunicationException(
                    String.Format(Resources.ApiEndpointNotFound, requestUri));
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                try
                {
                    var validationResult = await response.Content.ReadAsAsync<ValidationResult>();
                    throw new ValidationException(validationResult);
                }
                catch (ValidationException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Ignore exceptions during ReadAsAsync<ValidationResult>(), because when it does not work,
                    // the code should continue after the if-statement, anyway.
                }
            }

            throw new Exception(response.ReasonPhrase);
        }

        /// <summary>
        /// Same status mapping for calls that need no body on success; it returns without reading
        /// the content.
        /// </summary>
        protected async Task CheckResponse(HttpResponseMessage response, Uri requestUri)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new CommunicationException(
                    String.Format(Resources.ApiEndpointNotFound, requestUri));
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                try
                {
                    var validationResult = await response.Content.ReadAsAsync<ValidationResult>();
                    throw new ValidationException(validationResult);
                }
                catch (ValidationException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Ignore exceptions during ReadAsAsync<ValidationResult>(), because when it does not work,
                    // the code should continue after the if-statement, anyway.
                }
            }

            throw new Exception(response.ReasonPhrase);
        }

        /// <summary>
        /// Runs payload with a client from GetAuthenticatedClientFunc, catching only
        /// AuthenticationException; any other exception from the payload propagates at once.
        /// </summary>
        protected async Task PerformActionWithRetry(Func<HttpClient, Task> payload)
        {
            var retries = 0;
            var renewOAuth2Ticket = false;

            // retries starts at 0 and rises once per AuthenticationException, so up to 101
            // attempts run: the first without renewal and up to 100 more with renewal requested.
            // After the 101st failure retries is 101 and the loop ends.
            while (retries <= 100)
            {
                try
                {
                    var client = this.GetAuthenticatedClientFunc(renewOAuth2Ticket);
                    await payload(client);

                    return;
                }
                catch (AuthenticationException)
                {
                    // retry with new OAuth2 ticket
                    retries++;
                    // Once set, this flag is never reset within the call, so every later attempt
                    // asks the factory for a renewed ticket.
                    renewOAuth2Ticket = true;
                }
            }

            // Reached only when every attempt failed authentication; this exception carries no
            // reason phrase from the last response.
            throw new AuthenticationException();
        }

        /// <summary>
        /// Generic counterpart of the method above, returning the payload's result from the first
        /// attempt that does not fail authentication.
        /// </summary>
        protected async Task<TResult> PerformActionWithRetry<TResult>(Func<HttpClient, Task<TResult>> payload)
        {
            var retries = 0;
            var renewOAuth2Ticket = false;

            while (retries <= 100)
            {
                try
                {
                    var client = this.GetAuthenticatedClientFunc(renewOAuth2Ticket);
                    return await payload(client);
                }
                catch (AuthenticationException)
                {
                    // retry with new OAuth2 ticket
                    retries++;
                    renewOAuth2Ticket = true;
                }
            }

            throw new AuthenticationException();
        }
    }
}
