/*
 * JSON body that reports a command's outcome to the server, copied from a
 * RemoteCommandExecuteResult. A null result throws ArgumentNullException, and the client's
 * serializer settings leave a null description out of the JSON.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.RemoteCommands.Enums;
using System;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Models
{
    public class AddRemoteCommandResultRequest
    {
        public AddRemoteCommandResultRequest(RemoteCommandExecuteResult executeResult)
        {
            if (executeResult == null)
            {
                throw new ArgumentNullException(nameof(executeResult));
            }

            Result = executeResult.Result;
            Description = executeResult.Description;
        }

        [JsonProperty("result")]
        public RemoteCommandResult Result { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
