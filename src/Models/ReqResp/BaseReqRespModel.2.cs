/*
 * Shared header for socket messages: a message id, plugin module, name and method, and
 * organization, terminal and CRM ids.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models.ReqResp
{
    public class BaseReqRespModel
    {
        public Guid id { get; set; }
        public String pluginModuleId { get; set; }
        public String pluginName { get; set; }
        public String pluginMethod { get; set; }
        public String organizationId { get; set; }
        public String terminalId { get; set; }
        public String crmId { get; set; }
    }
}
