/*
 * One marking code on an item and its type; NTIN and GTIN are the named type values.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Marking
    {
	    public const string NtinType = "NTIN";
	    public const string GtinType = "GTIN";

	    public string type { get; set; }

        public string code { get; set; }
    }
}
