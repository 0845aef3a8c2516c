/*
 * Builds the EWS client for Exchange access from a user, password, URL and Exchange version,
 * leaving ExchangeService null when credentials are incomplete or setup fails.
 */
using System.Net;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using NLog;
using BranoVio.Infrastructure.Extensions;

namespace BranoVio.Infrastructure {
    public class ExchangeController {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public ExchangeService ExchangeService { get; private set; }

        public void Initialize(string user, string password, string url, ExchangeVersion exchangeVersion) {
            try {
                // Whitespace-only values count as missing; this clears any service from an earlier
                // call and returns without an exception.
                if (user.IsNullOrWhitespace() || password.IsNullOrWhitespace() || url.IsNullOrWhitespace()) {
                    ExchangeService = null;
                    logger.Info("No Exchange Credentials available. ");
                    return;
                }

                // Check the certificate for the target server.
                ServicePointManager.ServerCertificateValidationCallback = delegate(
                                                                              Object sender,
                                                                              X509Certificate certificate,
                                                                              X509Chain chain,
                                                                              SslPolicyErrors sslPolicyErrors) {
                                                                              // This callback is set on ServicePointManager for
                                                                              // the whole process, so every HTTPS request made
                                                                              // through it, not just EWS calls, is accepted only
                                                                              // when the certificate has no SSL policy errors.
                                                                              return sslPolicyErrors == SslPolicyErrors.None;
                                                                          };
                var exchService = new ExchangeService(exchangeVersion);
                exchService.Credentials = new WebCredentials(user, password);
                // new Uri throws UriFormatException for a malformed URL, which the catch logs
                // before rethrowing.
                exchService.Url = new Uri(url);

                ExchangeService = exchService;
            }
            catch (Exception ex) {
                logger.WarnException("Cannot configure ExchangeService", ex);
                ExchangeService = null;
                throw;
            }
        }
    }
}
