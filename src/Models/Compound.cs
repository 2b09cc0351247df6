/*
 * Describes the compound that a CompoundItem belongs to: position id, primary flag, template id,
 * name, quantity, and common modifiers given as Item entries.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Compound
	{
		public Guid? positionId { get; set; }

		public bool isPrimary { get; set; }

		public String templateId { get; set; }

		public String name { get; set; }

		public decimal quantity { get; set; }

		public List<Item> commonModifiers { get; set; }
	}
}
