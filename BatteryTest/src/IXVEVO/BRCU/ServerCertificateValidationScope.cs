using BatteryTest;
using System;
using System.Net;
using System.Net.Security;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;


namespace IXVEVO.BRCU
{
    /// <summary>
    /// Used to temporarily change certificate validation checks within a using block, it removes its own check on dispose.
    /// </summary>
    public class ServerCertificateValidationScope : IDisposable
    {
        private readonly RemoteCertificateValidationCallback _callback;

        Program BT = new Program();

        public ServerCertificateValidationScope()
        {
        }

        /// <summary>
        /// Using this constructor will validate any requested certificate that comes from the server object.
        /// </summary>
        public ServerCertificateValidationScope(object request)
        {
            // The earlier callback is captured so that other requests keep their old validation.
            // With none registered, they pass only when there are no policy errors. A null request
            // sends every connection through ValidateSSLCertificate.
            var previous = ServicePointManager.ServerCertificateValidationCallback;

            // Create a new callback that invokes the original one. Capture the state for comparison during invocation.
            _callback = (sender, certificate, chain, errors) =>
                // This code gets invoked during every callback. Use the state captured in the constructor
                // to verify if we should validate the cert or use the original callback.
                (ReferenceEquals(sender, request) || request == null)
                    ? ValidateSSLCertificate(sender, certificate, chain, errors)
                    : ((previous == null)
                        ? (errors == SslPolicyErrors.None)
                        : previous(sender, certificate, chain, errors));

            // The callback is combined, not replaced. With several handlers in the multicast
            // delegate, only the last one's return value counts.
            ServicePointManager.ServerCertificateValidationCallback += _callback;
        }


        static ServerCertificateValidationScope()
        {
            // Idle connections are closed at once, so a later request opens a new connection and
            // its certificate goes through the callback again.
            ServicePointManager.MaxServicePointIdleTime = 0;
        }

        public void Dispose()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
                ServicePointManager.ServerCertificateValidationCallback -= _callback;
        }

        //Validate the HTTP SSL certificate
        public bool ValidateSSLCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // Chain or name errors reject the certificate first, so the subject check below
                // only narrows certificates that already passed.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    return false;
                }

                HttpWebRequest webRequest = sender as HttpWebRequest;

                var pkp = new X509Certificate2(certificate);

                //we now do the string compare against the the certificate name
                string subjectName = pkp.Subject;

                // This is a substring test on the lowercased subject. For example,
                // "CN=api.hp.example" passes.
                if ((subjectName.ToLowerInvariant().Contains("mellador") || (subjectName.ToLowerInvariant().Contains("hp inc")))
                        || (subjectName.ToLowerInvariant().Contains(".corp-intranet.example")) || (subjectName.ToLowerInvariant().Contains(".hp.example")) || (subjectName.ToLowerInvariant().Contains(".customer-programs.example")))
                {
                    return true;
                }
             
            }
            catch (Exception ex)
            {
                BT.WriteDebugLogs("exception in ValidateSSLCertificate: " + ex.Message);
                BT.WriteDebugLogs("Stacktrace: " + ex.StackTrace);
            }

            // Any subject that does not match, and any exception, ends here as a rejection.
            return false;
        }

    }
}
