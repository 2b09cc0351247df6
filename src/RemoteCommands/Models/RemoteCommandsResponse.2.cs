/*
 * JSON shapes of the command list fetched from the server. Each entry carries the id used when
 * reporting back, a creation time the manager sorts by, a type name mapped to a class, and string
 * parameters.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.RemoteCommands.Models
{
    public class RemoteCommandsResponse
    {
        [JsonProperty("commands")]
        public List<RemoteCommandResponse> Commands { get; set; }
    }

    public class RemoteCommandResponse
    {
        [JsonProperty("commandId")]
        public Guid CommandId { get; set; }

        [JsonProperty("createdUtcDateTime")]
        public DateTime CreatedUtcDateTime { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
