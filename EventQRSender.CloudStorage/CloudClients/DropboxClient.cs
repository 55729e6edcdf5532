/*
 * Dropbox implementation of CloudClient. Login builds an SDK client from the access token and
 * checks it with an account request. Only after that check passes does it expose a DropboxApi
 * bound to the optional folder. Logout has nothing to release.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.CloudStorage.FileAPIs;

namespace EventQRSender.CloudStorage.CloudClients
{
    public class DropboxClient : CloudClient
    {
        private readonly DropboxClientSecret _dropboxClientSecret;
        private readonly Folder _folder;

        private Dropbox.Api.DropboxClient _client;

        public override CloudApi CloudeApi { get; protected internal set; }

        public DropboxClient(DropboxClientSecret dropboxClientSecret, Folder folder = null)
        {
            _dropboxClientSecret = dropboxClientSecret;
            _folder = folder;
        }

        public override async Task Login()
        {
            try
            {
                var config = new DropboxClientConfig();
                // One HttpClient with a one-day timeout serves both normal and long-poll requests,
                // so requests may run up to a day instead of the 100-second HttpClient default.
                var httpClient = new HttpClient {Timeout = TimeSpan.FromDays(1)};
                config.HttpClient = httpClient;
                config.LongPollHttpClient = httpClient;
                // The SDK retries a failing request up to 20 times before the error surfaces.
                config.MaxRetriesOnError = 20;
                _client = new Dropbox.Api.DropboxClient(_dropboxClientSecret.AccessToken, config);

                try
                {
                    // This call is the token check. A bad or revoked token fails here, before
                    // CloudeApi is assigned, so a failed login does not replace CloudeApi.
                    await _client.Users.GetCurrentAccountAsync().ConfigureAwait(false);
                }
                catch (AuthException exception)
                {
                    throw new LoginFailedException(exception);
                }
                catch (ApiException<object> exception)
                {
                    throw new LoginFailedException(exception);
                }
                catch (TaskCanceledException exception)
                {
                    throw new LoginFailedException(exception);
                }
                catch (OperationCanceledException exception)
                {
                    throw new LoginFailedException(exception);
                }
                catch (Exception exception)
                {
                    throw new LoginFailedException(exception);
                }

                CloudeApi = new DropboxApi(_client, _folder);
            }
            catch (AuthException exception)
            {
                throw new LoginFailedException(exception);
            }
            catch (ApiException<object> exception)
            {
                throw new LoginFailedException(exception);
            }
            catch (Exception exception) when (!(exception is LoginFailedException))
            {
                throw new LoginFailedException(exception);
            }
        }

        public override Task Logout()
        {
            return Task.CompletedTask;
        }
    }
}
