namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class RestarauntIdBuilder
    {
        /// <summary>
        /// Joins the three ids: "org_terminal_crm".
        /// </summary>
        public static string Build(string organizationId, string terminalId, string crmId)
        {
            return string.Join("_", organizationId, terminalId, crmId);
        }
    }
}
