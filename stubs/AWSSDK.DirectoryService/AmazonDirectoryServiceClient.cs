// Stands in for the client of the AWSSDK.DirectoryService package, CreateComputer only: a JSON POST
// (X-Amz-Target DirectoryService_20150416.CreateComputer) signed with AWS Signature Version 4,
// sent through HttpWebRequest so that WebRequest.DefaultWebProxy applies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Amazon.DirectoryService.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.DirectoryService
{
    public class AmazonDirectoryServiceConfig
    {
        public RegionEndpoint RegionEndpoint { get; set; }

        /// <summary>
        /// When set, requests go here instead of the region's endpoint.
        /// </summary>
        public string ServiceURL { get; set; }
    }

    public interface IAmazonDirectoryService : IDisposable
    {
        CreateComputerResponse CreateComputer(CreateComputerRequest request);
    }

    public class AmazonDirectoryServiceClient : IAmazonDirectoryService
    {
        private const string Service = "ds";
        private const string ContentType = "application/x-amz-json-1.1";
        private readonly ImmutableCredentials credentials;
        private readonly AmazonDirectoryServiceConfig config;

        /// <summary>
        /// Keys from AWS_ACCESS_KEY_ID, AWS_SECRET_ACCESS_KEY and AWS_SESSION_TOKEN; none means unsigned requests.
        /// </summary>
        public AmazonDirectoryServiceClient(AmazonDirectoryServiceConfig config)
            : this(Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"), Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"),
                  Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN"), config)
        {
        }

        public AmazonDirectoryServiceClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonDirectoryServiceConfig config)
            : this(awsAccessKeyId, awsSecretAccessKey, null, config)
        {
        }

        public AmazonDirectoryServiceClient(string awsAccessKeyId, string awsSecretAccessKey, string awsSessionToken, AmazonDirectoryServiceConfig config)
        {
            credentials = new ImmutableCredentials(awsAccessKeyId, awsSecretAccessKey, awsSessionToken);
            this.config = config ?? new AmazonDirectoryServiceConfig();
        }

        public CreateComputerResponse CreateComputer(CreateComputerRequest request)
        {
            HttpStatusCode status;
            var body = Invoke("CreateComputer", request, out status);
            var response = JsonConvert.DeserializeObject<CreateComputerResponse>(body) ?? new CreateComputerResponse();
            response.HttpStatusCode = status;
            return response;
        }

        /// <summary>
        /// Empty in this stub; the SDK client's Dispose releases the resources it holds.
        /// </summary>
        public void Dispose()
        {
        }

        private Uri Endpoint()
        {
            if (!string.IsNullOrEmpty(config.ServiceURL))
            {
                return new Uri(config.ServiceURL.Contains("://") ? config.ServiceURL : "https://" + config.ServiceURL);
            }
            // This stub throws as soon as no region is set; the SDK first looks for a default
            // region, e.g. in AWS_REGION or the profile, and throws AmazonClientException only
            // when it finds none.
            if (config.RegionEndpoint == null || string.IsNullOrEmpty(config.RegionEndpoint.SystemName))
            {
                throw new InvalidOperationException("No RegionEndpoint or ServiceURL is configured");
            }
            return new Uri("https://" + config.RegionEndpoint.GetServiceHost(Service) + "/");
        }

        private string Invoke(string operation, object request, out HttpStatusCode status)
        {
            // The request is sent once; the SDK client retries throttled and failed requests by
            // default, which this stub does not.
            var uri = Endpoint();
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, settings));
            var http = (HttpWebRequest)WebRequest.Create(uri);
            http.Method = "POST";
            http.ContentType = ContentType;
            http.ContentLength = body.Length;
            http.ServicePoint.Expect100Continue = false;
            http.Headers["X-Amz-Target"] = "DirectoryService_20150416." + operation;
            Sign(http, uri, body);
            using (var stream = http.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)http.GetResponse())
                {
                    status = response.StatusCode;
                    return ReadBody(response);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (var response = (HttpWebResponse)ex.Response)
                {
                    throw ToException(response, ReadBody(response));
                }
            }
        }

        /// <summary>
        /// AWS Signature Version 4; nothing is added when there are no keys.
        /// </summary>
        private void Sign(HttpWebRequest http, Uri uri, byte[] body)
        {
            if (string.IsNullOrEmpty(credentials.AccessKey) || string.IsNullOrEmpty(credentials.SecretKey))
            {
                return;
            }
            var amzDate = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // With only a ServiceURL, this stub signs for us-east-1; the SDK works out the signing
            // region from the URL or from AuthenticationRegion.
            var region = config.RegionEndpoint != null && !string.IsNullOrEmpty(config.RegionEndpoint.SystemName) ? config.RegionEndpoint.SystemName : "us-east-1";
            var scope = string.Format("{0}/{1}/{2}/aws4_request", amzDate.Substring(0, 8), region, Service);
            http.Headers["X-Amz-Date"] = amzDate;
            if (!string.IsNullOrEmpty(credentials.Token))
            {
                http.Headers["X-Amz-Security-Token"] = credentials.Token;
            }
            var headers = new SortedDictionary<string, string>(StringComparer.Ordinal) { { "host", uri.Authority } };
            foreach (var name in new[] { "Content-Type", "X-Amz-Date", "X-Amz-Security-Token", "X-Amz-Target" }.Where(n => http.Headers[n] != null))
            {
                headers[name.ToLowerInvariant()] = http.Headers[name].Trim();
            }
            var signedHeaders = string.Join(";", headers.Keys);
            var canonicalRequest = string.Join("\n", "POST", uri.AbsolutePath, string.Empty,
                string.Concat(headers.Select(h => h.Key + ":" + h.Value + "\n")), signedHeaders, Hex(SHA256.Create().ComputeHash(body)));
            var stringToSign = string.Join("\n", "AWS4-HMAC-SHA256", amzDate, scope, Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(canonicalRequest))));
            var key = Encoding.UTF8.GetBytes("AWS4" + credentials.SecretKey);
            foreach (var part in scope.Split('/'))
            {
                key = new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(part));
            }
            var signature = Hex(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            http.Headers["Authorization"] = string.Format("AWS4-HMAC-SHA256 Credential={0}/{1}, SignedHeaders={2}, Signature={3}",
                credentials.AccessKey, scope, signedHeaders, signature);
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Turns an error answer {"__type": "...#Code", "Message": "..."} into the exception of its code.
        /// </summary>
        private static AmazonServiceException ToException(HttpWebResponse response, string body)
        {
            JObject error = null;
            try
            {
                error = JObject.Parse(body);
            }
            catch (JsonException)
            {
            }
            var code = (string)error?["__type"] ?? response.Headers["x-amzn-ErrorType"] ?? ((int)response.StatusCode).ToString();
            code = code.Substring(code.LastIndexOf('#') + 1).Split(':')[0];
            var message = (string)error?["Message"] ?? (string)error?["message"] ?? (error == null ? body : response.StatusDescription);
            var status = response.StatusCode;
            var type = (int)status >= 500 ? ErrorType.Receiver : (int)status >= 400 ? ErrorType.Sender : ErrorType.Unknown;
            switch (code)
            {
                case "EntityDoesNotExistException":
                    return new EntityDoesNotExistException(message, code, type, status);
                case "EntityAlreadyExistsException":
                    return new EntityAlreadyExistsException(message, code, type, status);
                case "InvalidParameterException":
                    return new InvalidParameterException(message, code, type, status);
                // Only three codes get classes here; codes that the SDK models for this call, such
                // as ClientException or ServiceException, come out as the base
                // AmazonDirectoryServiceException in this stub.
                default:
                    return new AmazonDirectoryServiceException(message, code, type, status);
            }
        }
    }
}
