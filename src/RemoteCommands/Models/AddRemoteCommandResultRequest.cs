/*
 * The JSON body that reports a command's outcome. Its constructor copies the status and
 * description from a RemoteCommandExecuteResult, and a null result throws.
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
