/*
 * Converts a host order into the Models.Order the plugin sends, flattening its items, modifiers,
 * discounts and payments into plain lists. The static constructor reads the organization, CRM and
 * terminal-group ids once, and every ConvertToOrder call reuses them. ConvertToOrder fills the
 * header fields and hands the items to GetOrderItems. It then moves payments made with
 * ZenbeNo.DiscountType out of the payment list and into the discount list. GetStatusesFromString
 * turns the status strings of a WebSocket request into order statuses.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class OrderConverter
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(OrderConverter));
        /// <summary>
        /// Runs once, on first use of the class; if GetHostRestaurant returns null, organizationId
        /// and crmId stay null for all later conversions.
        /// </summary>
        static OrderConverter()
        {
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        }
        static string organizationId;
        static string crmId;
        static string terminalId;
        public static Models.Order ConvertToOrder(Data.Orders.IOrder a, IPointOfSale pos = null, bool fastfood = false)
        {
            var customer = a.CustomerIds.Select(x => PluginContext.Operations.GetClientById(x)).FirstOrDefault();
            var paymentType = ZenbeNo.PaymentType;

            var oaa = new Order
            {
                id = a.Id.ToString(),
                organizationId = organizationId,
                crmId = crmId,
                terminalId = terminalId,
                status = a.Status.ToString(),
                whenCreated = a.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
            };
            // A Waiter object is always created; when the order has no waiter, its id, name and
            // phone are null.
            oaa.waiter = new Waiter
            {
                id = a.Waiter?.Id,
                name = a.Waiter?.Name,
                phone = a.Waiter?.CellPhone,
            };

            oaa.number = a.Number;
            // Only the first table is reported; with no tables, tableId is null while tableNumber
            // falls back to an empty string.
            oaa.tableId = a.Tables.FirstOrDefault()?.Id.ToString();
            oaa.tableNumber = a.Tables.FirstOrDefault()?.Number.ToString() ?? "";
            oaa.total = a.FullSum;
            // total keeps FullSum unchanged, while sum drops the fractional part of ResultSum
            // toward zero, e.g. 1234.75 becomes 1234.
            oaa.sum = Math.Truncate(a.ResultSum);
            oaa.items = GetOrderItems(a, a.Items, pos);
            // Each applied discount is labelled by its sign: a DiscountSum of 50 gives "Discount",
            // while -50 or 0 gives "Fee".
            oaa.discounts = a.AppliedDiscounts.Select(x => new Models.Discount
            {
                name = x.Discount.DiscountType.Name.ToString(),
                sum = x.DiscountSum,
                type = x.DiscountSum > 0 ? "Discount" : "Fee"
            }).ToList();

            // Payments made with the plugin's discount type are left out here and reported as a
            // discount below; when ZenbeNo.DiscountType is null, each id is compared against null,
            // so every payment is kept.
            oaa.payments = a.Payments.Where(x => x.Type.Id != ZenbeNo.DiscountType?.Id).Select(x => new AppliedPayment
            {
                    sum = x.Sum,
                    id = x.Type.Id.ToString(),
                    name = x.Type.Name,
                    type = x.Type.Kind.ToString()
                }).ToList();
            // For a closed order all payments count; otherwise payments of ZenbeNo.PaymentType are
            // left out, so ZenbeNo.PaymentType must be set for open orders. Example: an open order
            // paid 300 in cash and 200 with that type gives 300, and the same order closed gives
            // 500. Discount-type payments are not excluded here.
            oaa.processedPaymentSum = a.Payments.Where(x => ((a.Status == Data.Orders.OrderStatus.Closed || x.Type.Id != ZenbeNo.PaymentType.Id))).Sum(x => x.Sum);

            // Ищем оплату со своим типом скидки
            var discountSum = a.Payments.FirstOrDefault(x => x.Type.Id == ZenbeNo.DiscountType?.Id);
            // Only the first payment of the discount type becomes a discount entry, and any
            // further ones are ignored; with ZenbeNo.DiscountType null, no payment matches.
            if (discountSum != null)
            {
                oaa.discounts.Add(new Models.Discount
                {
                    name = ZenbeNo.DiscountType.Name,
                    sum = discountSum.Sum,
                    type = "ObdatecDiscount"
                });
            }
            return oaa;
        }

        /// <summary>
        /// The delivery check comes first, so a delivery order is "delivery" even if it is also a
        /// banquet order.
        /// </summary>
        private static string GetOrderType(Data.Orders.IOrder a)
        {
            return a is Data.Orders.IDeliveryOrder
                ? "delivery"
                : a.IsBanquetOrder
                    ? "banquet"
                    : "table-order";
        }

        /// <summary>
        /// Walks the root items in order, skips deleted ones, and emits one entry per product item
        /// and one per present component of a compound item. Modifiers are attached to
        /// result.LastOrDefault(), which relies on each entry being appended just before its
        /// modifiers. Item types other than these two are only logged and produce no entry.
        /// </summary>
        public static List<Models.Item> GetOrderItems(Data.Orders.IOrder order, IReadOnlyList<Data.Orders.IOrderRootItem> items, IPointOfSale pos = null)
        {
            List<Models.Item> result = new List<Models.Item>();
            foreach (var item in items)
            {
                if (!item.Deleted)
                {
                    if (item is Data.Orders.IOrderProductItem)
                    {
                        var product = item as Data.Orders.IOrderProductItem;
                        // cost is the undiscounted line total and discount is the difference from
                        // ResultSum: price 100, amount 2 and ResultSum 180 give cost 200 and
                        // discount 20.
                        result.Add(new Models.Item
                        {
                            id = product.Product.Id.ToString(),
                            name = product.Product.Name,
                            cost = product.Price * product.Amount,
                            quantity = product.Amount,
                            price = product.Price,
                            discount = (product.Price * product.Amount) - product.ResultSum,
                            modifiers = new List<Models.Item>(),
                            type = "Product",
                        });
                        foreach (var m in (item as Data.Orders.IOrderProductItem).AssignedModifiers)
                        {
                            // Modifier cost uses Cost while discount is measured against Price
                            // times Amount; modifier entries get no type and no nested modifiers
                            // list.
                            result.LastOrDefault().modifiers.Add(new Models.Item
                            {
                                id = m.Product.Id.ToString(),
                                name = m.Product.Name,
                                cost = m.Cost * m.Amount,
                                quantity = m.Amount,
                                price = m.Price,
                                discount = m.Price*m.Amount - m.ResultSum,
                            });
                        }
                    }
                    else if (item is Data.Orders.IOrderCompoundItem)
                    {
                        var c = item as Data.Orders.IOrderCompoundItem;
                        if (c.PrimaryComponent != null)
                        {
                            // Each component is scaled by the compound item's Amount, not its own,
                            // and both halves get the type "Compound".
                            result.Add(new Models.Item
                            {
                                id = c.PrimaryComponent.Product.Id.ToString(),
                                name = c.PrimaryComponent.Product.Name,
                                cost = c.PrimaryComponent.Cost * c.Amount,
                                quantity = c.Amount,
                                price = c.PrimaryComponent.Price,
                                modifiers = new List<Models.Item>(),
                                discount = (c.PrimaryComponent.Price * c.Amount) - c.PrimaryComponent.ResultSum,
                                type = "Compound"
                            });
                            if (c.PrimaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var m in c.PrimaryComponent.Modifiers)
                                {
                                    result.LastOrDefault().modifiers.Add(new Models.Item
                                    {
                                        id = m.Product.Id.ToString(),
                                        name = m.Product.Name,
                                        cost = m.Cost * m.Amount,
                                        quantity = m.Amount,
                                        price = m.Price,
                                        discount = (m.Price * m.Amount) - m.ResultSum
                                    });
                                }
                            }
                        }
                        if (c.SecondaryComponent != null)
                        {
                            result.Add(new Models.Item
                            {
                                id = c.SecondaryComponent.Product.Id.ToString(),
                                name = c.SecondaryComponent.Product.Name,
                                cost = c.SecondaryComponent.Cost * c.Amount,
                                quantity = c.Amount,
                                price = c.SecondaryComponent.Price,
                                modifiers = new List<Models.Item>(),
                                discount = (c.SecondaryComponent.Price * c.Amount) - c.SecondaryComponent.ResultSum,
                                type = "Compound"
                            });
                            if (c.SecondaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var m in c.SecondaryComponent.Modifiers)
                                {
                                    result.LastOrDefault().modifiers.Add(new Models.Item
                                    {
                                        id = m.Product.Id.ToString(),
                                        name = m.Product.Name,
                                        cost = m.Cost * m.Amount,
                                        quantity = m.Amount,
                                        price = m.Price,
                                        discount = (m.Price*m.Amount) - m.ResultSum
                                    });
                                }
                            }
                        }
                        // Common modifiers go onto whichever entry was added last: the secondary
                        // component if present, otherwise the primary one. If the compound has
                        // neither, they land on the entry of a previous root item.
                        foreach (var m in c.CommonModifiers)
                        {
                            result.LastOrDefault().modifiers.Add(new Models.Item
                            {
                                id = m.Product.Id.ToString(),
                                name = m.Product.Name,
                                cost = m.Cost * m.Amount,
                                quantity = m.Amount,
                                price = m.Price,
                                discount = (m.Price * m.Amount) - m.ResultSum,
                                type = "Product"
                            });
                        }
                    }
                    else
                    {
                        // The id and runtime type name are logged so unhandled item kinds can be
                        // identified; nothing is added to the result for them.
                        _logger.SignedInfo(item.Id.ToString() + " " + item.GetType().FullName.ToString(), nameof(GetOrderItems));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lazily maps each value in the "status" entry of request.data to an order status, and
        /// nothing runs until the result is enumerated. A missing entry gives an empty sequence.
        /// </summary>
        private static IEnumerable<Data.Orders.OrderStatus> GetStatusesFromString(WebSocketRequest request)
        {
            var data = request.data.GetValue("status");
            if (data != null)
            {
                foreach (var status in data)
                {
                    switch (status.ToString())
                    {
                        case "new":
                            yield return Data.Orders.OrderStatus.New;
                            break;
                        case "bill":
                            yield return Data.Orders.OrderStatus.Bill;
                            break;
                        case "deleted":
                            yield return Data.Orders.OrderStatus.Deleted;
                            break;
                        case "closed":
                            yield return Data.Orders.OrderStatus.Closed;
                            break;
                        // Unrecognized strings map to New rather than being skipped, so ["bill",
                        // "paid"] yields Bill, then New.
                        default:
                            yield return Data.Orders.OrderStatus.New;
                            break;
                    }
                }
            }
        }
    }
}
