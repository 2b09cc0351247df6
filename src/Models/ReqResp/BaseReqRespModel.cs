/*
 * Fields shared by websocket requests and responses: a message id, the plugin module, name and
 * method, plus organization, terminal and CRM ids.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models.ReqResp
{
    public class BaseReqRespModel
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
