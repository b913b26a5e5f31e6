// Stands in for the CreateComputer request, response and error types of the AWSSDK.DirectoryService
// package (namespaces Amazon.DirectoryService and Amazon.DirectoryService.Model).
using System.Collections.Generic;
using System.Net;
using Amazon.Runtime;

namespace Amazon.DirectoryService
{
    /// <summary>
    /// An error code of the service that has no class of its own.
    /// </summary>
    public class AmazonDirectoryServiceException : AmazonServiceException
    {
        public AmazonDirectoryServiceException(string message, string errorCode, ErrorType errorType, HttpStatusCode statusCode)
            : base(message, errorCode, errorType, statusCode)
        {
        }
    }
}

namespace Amazon.DirectoryService.Model
{
    /// <summary>
    /// Lacks the SDK request's ComputerAttributes list, so no attributes can be sent with the
    /// computer in this stub.
    /// </summary>
    public class CreateComputerRequest
    {
        public string DirectoryId { get; set; }
        public string ComputerName { get; set; }
        public string Password { get; set; }
        public string OrganizationalUnitDistinguishedName { get; set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Computer
    {
        public string ComputerId { get; set; }
        public string ComputerName { get; set; }
        public List<Attribute> ComputerAttributes { get; set; }
    }

    public class CreateComputerResponse : AmazonWebServiceResponse
    {
        public Computer Computer { get; set; }
    }

    public class EntityDoesNotExistException : AmazonDirectoryServiceException
    {
        public EntityDoesNotExistException(string message, string errorCode, ErrorType errorType, HttpStatusCode statusCode)
            : base(message, errorCode, errorType, statusCode)
        {
        }
    }

    public class EntityAlreadyExistsException : AmazonDirectoryServiceException
    {
        public EntityAlreadyExistsException(string message, string errorCode, ErrorType errorType, HttpStatusCode statusCode)
            : base(message, errorCode, errorType, statusCode)
        {
        }
    }

    public class InvalidParameterException : AmazonDirectoryServiceException
    {
        public InvalidParameterException(string message, string errorCode, ErrorType errorType, HttpStatusCode statusCode)
            : base(message, errorCode, errorType, statusCode)
        {
        }
    }
}
