using System;

namespace IO.Swagger.Client
{
    public class ApiException : Exception
    {
        public ApiException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>The HTTP status code of the failed call.</summary>
        public int ErrorCode { get; }
    }
}
