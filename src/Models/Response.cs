/*
 * Reply envelope that echoes the request's routing fields and adds a success flag, a description,
 * an untyped data payload and an error code.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Response
    {
        public Guid id { get; set; }
        public bool success { get; set; }
        public string pluginName { get; set; }
        public string pluginMethod { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string pluginModuleId { get; set; }
        /// <summary>
        /// Defaults to a success message, so a reply that reports failure must replace it.
        /// </summary>
        public string description { get; set; } = "Успешно";
        public object data { get; set; }
        public string errorCode { get; set; }
    }
}
