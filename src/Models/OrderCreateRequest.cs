/*
 * Request shapes for creating an order. The request lists table ids, items, customer, guests,
 * comment, external number, fastfood and delivery flags, waiter, and two nullable timing values.
 * Each item names a product, a decimal amount, an optional price, size and position, a comment,
 * its modifiers, and optionally a primary and a secondary component. Each component has its own
 * product, price and modifiers.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
	public class OrderCreateWaiter
	{
		public Guid id { get; set; }
	}

	public class OrderCreateComponent
	{
		public Guid productId { get; set; }

		public decimal? price { get; set; }

		public List<OrderCreateModifier> modifiers { get; set; }
	}

	public class OrderCreateItem
	{
		public string type { get; set; }

		public Guid productId { get; set; }

		public decimal amount { get; set; }

		/// <summary>
		/// Nullable, so a request can leave the price out.
		/// </summary>
		public decimal? price { get; set; }

		public List<OrderCreateModifier> modifiers { get; set; }

		public string comment { get; set; }

		public Guid? productSizeId { get; set; }

		public Guid? positionId { get; set; }

		public OrderCreateComponent primaryComponent { get; set; }

		public OrderCreateComponent secondaryComponent { get; set; }
	}

	public class OrderCreateModifier
	{
		public Guid productId { get; set; }

		/// <summary>
		/// Modifier amounts are whole numbers, unlike the decimal item amount.
		/// </summary>
		public int amount { get; set; }

		public decimal? price { get; set; }

		/// <summary>
		/// Optional group id and position id let a modifier point at its group and position; both
		/// may be null.
		/// </summary>
		public Guid? productGroupId { get; set; }

		public Guid? positionId { get; set; }
	}

	public class OrderCreateRequest
	{
		public Guid? orderId { get; set; }

		public List<Guid> tableIds { get; set; }

		public List<OrderCreateItem> items { get; set; }

		public OrderCreateCustomer customer { get; set; }

		public OrderCreateGuests guests { get; set; }

		public string comment { get; set; }

		public string externalNumber { get; set; }

		public bool fastfood { get; set; }

		public bool delivery { get; set; }

		public OrderCreateWaiter waiter { get; set; }

		public int? timeout { get; set; }

		public int? calculateDiscountsPause { get; set; }
	}
}
