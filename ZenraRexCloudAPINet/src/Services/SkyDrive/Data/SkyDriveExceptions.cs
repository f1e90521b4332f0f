using Newtonsoft.Json;
using System;
using System.Net;

namespace ZenraRex.CloudAPINet.Services.SkyDrive.Data
{
    /// <summary>
    /// The error body the service answers with: {"error": {"code": ..., "message": ...}}.
    /// </summary>
    public class SkyDriveError
    {
        public class ErrorInfo
        {
            [JsonProperty("code")]
            public String Code { get; set; }
            [JsonProperty("message")]
            public String Message { get; set; }
        }

        [JsonProperty("error")]
        public ErrorInfo Error { get; set; }

        public WebExceptionStatus Status { get; set; }
    }

    /// <summary>
    /// An error reported by the service.
    /// </summary>
    public class SkyDriveErrorException : Exception
    {
        public SkyDriveError Error { get; private set; }

        public SkyDriveErrorException(SkyDriveError error)
            : base(error.Error.Code + ": " + error.Error.Message)
        {
            Error = error;
        }
    }

    /// <summary>
    /// A request the service is known to mishandle, refused before it is sent.
    /// </summary>
    public class SkyDriveInternalException : Exception
    {
        public SkyDriveInternalException(String message)
            : base(message)
        {
        }
    }
}
