/*
 * An order item of type Product that carries its nested modifiers.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
	public class ProductItem : Item
	{
		public List<Item> modifiers { get; set; }
	}
}
