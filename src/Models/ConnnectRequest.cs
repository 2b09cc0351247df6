/*
 * Request envelope with a default success description, an untyped data payload and an error code.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class ConnnectRequest : BaseServiceModel
    {
        public string description { get; set; } = "Успешно";
        public object data { get; set; }
        public string errorCode { get; set; }
    }
}
