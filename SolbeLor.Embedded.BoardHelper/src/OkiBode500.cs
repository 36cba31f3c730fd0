namespace SolbeLor.Embedded.BoardHelper
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Json;

    using SolbeLor.Tools.Common.Logging;

    /// <summary>
    /// Client of the certificate service that issues the device certificate in production:
    /// GET {url}/echo answers while the service is reachable; POST {url}/certificates with the serial
    /// number and the certificate signing request (PEM) returns the certificate (PEM).
    /// </summary>
    public class OkiBode500 : IDisposable
    {
        private const string LogCategory = "Embedded";

        private readonly HttpClient client;

        public OkiBode500(string url, string accessToken)
        {
            this.client = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            if (!string.IsNullOrEmpty(accessToken))
            {
                this.client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        /// <summary>
        /// Whether the service answers.
        /// </summary>
        public bool EchoTest()
        {
            try
            {
                using var response = this.client.Send(new HttpRequestMessage(HttpMethod.Get, "echo"));
                Log.Write(() => $"Echo test: {(int)response.StatusCode}", LogCategory);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                Log.Write(() => $"Echo test failed: {e.Message}", LogCategory, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Requests the device certificate for the signing request and writes it to the file.
        /// </summary>
        /// <exception cref="HttpRequestException">the service refused the request</exception>
        public void RequestCertificate(string serialNumber, string csr, string fileNameToCreate)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "certificates")
            {
                Content = JsonContent.Create(new { serialNumber, csr })
            };
            using var response = this.client.Send(request);
            response.EnsureSuccessStatusCode();

            using var reader = new StreamReader(response.Content.ReadAsStream());
            File.WriteAllText(fileNameToCreate, reader.ReadToEnd());
            Log.Write(() => $"Device certificate written to {fileNameToCreate}", LogCategory);
        }

        public void Dispose()
        {
            this.client.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
