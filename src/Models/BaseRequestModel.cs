/*
 * Common envelope fields that identify a request: its id, the target plugin module, name and
 * method, plus organization, terminal and crm identifiers.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class BaseRequestModel
    {
        public Guid id { get; set; }
        public string pluginModuleId { get; set; }
        public string pluginName { get; set; }
        public string pluginMethod { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string crmId { get; set; }
    }
}
