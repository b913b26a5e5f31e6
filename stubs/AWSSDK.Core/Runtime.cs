// Stands in for the Amazon.Runtime members of the AWSSDK.Core package that the program uses:
// credentials, the service exception and the response base class.
using System;
using System.Net;

namespace Amazon.Runtime
{
    public class ImmutableCredentials
    {
        public ImmutableCredentials(string accessKey, string secretKey, string token)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
            Token = token;
        }

        public string AccessKey { get; private set; }
        public string SecretKey { get; private set; }
        public string Token { get; private set; }
    }

    public abstract class AWSCredentials
    {
        public abstract ImmutableCredentials GetCredentials();
    }

    /// <summary>
    /// A key pair, with a session token when the profile has one.
    /// </summary>
    public class SessionAWSCredentials : AWSCredentials
    {
        private readonly ImmutableCredentials credentials;

        public SessionAWSCredentials(string accessKey, string secretKey, string token)
        {
            credentials = new ImmutableCredentials(accessKey, secretKey, token);
        }

        public override ImmutableCredentials GetCredentials()
        {
            return credentials;
        }
    }

    public enum ErrorType
    {
        Sender,
        Receiver,
        Unknown
    }

    public class AmazonServiceException : Exception
    {
        public AmazonServiceException(string message, string errorCode, ErrorType errorType, HttpStatusCode statusCode)
            : base(message)
        {
            ErrorCode = errorCode;
            ErrorType = errorType;
            StatusCode = statusCode;
        }

        public string ErrorCode { get; private set; }
        public ErrorType ErrorType { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
    }

    public class AmazonWebServiceResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
