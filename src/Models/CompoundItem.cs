/*
 * An order item of type Compound that carries its own modifiers and the compound it belongs to.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class CompoundItem : Item
	{
		public List<Item> modifiers { get; set; }

		public Compound compound { get; set; }
	}
}
