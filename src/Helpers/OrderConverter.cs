/*
 * Turns a front-office order into the plugin's Order model, flattening its items, discounts and
 * payments into plain lists. ConvertToOrder fills the header from organization, CRM and terminal
 * identifiers that the static constructor reads once, then passes the item list to GetOrderItems.
 * GetOrderItems sends product items and compound items to separate converters, and both share
 * ConvertModifier and GetMarkings for nested modifiers and barcode markings. Payments whose type
 * matches ZenbeNo.DiscountType are left out of the payment list and added as a discount entry
 * instead. Deleted items and deleted modifiers are skipped at every level.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.ZenbeNo;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class OrderConverter
    {
        private static readonly PluginLogger _logger;

        /// <summary>
        /// Set once by the static constructor and shared by every converted order; each is null
        /// when the host restaurant lookup returns null.
        /// </summary>
        private static string organizationId;
        private static string crmId;
        private static string terminalId;

        public static Order ConvertToOrder(IOrder order, IPointOfSale pos = null, PendingPrepayManager pendingPrepayManager = null)
        {
            order.CustomerIds?
                .Select(x => PluginContext.Operations.GetClientById(x))
                .FirstOrDefault();

            var paymentTypeId = ZenbeNo.PaymentType;

            // sum truncates ResultSum toward zero (1234.99 becomes 1234), while total keeps
            // FullSum unrounded; tableId is null but tableNumber is an empty string when the order
            // has no table.
            Order o = new Order
            {
                id = order.Id.ToString(),
                organizationId = organizationId,
                crmId = crmId,
                terminalId = terminalId,
                status = order.Status.ToString(),
                whenCreated = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                number = order.Number,

                waiter = new Waiter()
                {
                    id = order.Waiter?.Id,
                    name = order.Waiter?.Name,
                    phone = order.Waiter?.CellPhone,
                },
                
                tableId = order.Tables?.FirstOrDefault()?.Id.ToString(),
                tableNumber = order.Tables?.FirstOrDefault()?.Number.ToString() ?? "",

                total = order.FullSum,
                sum = Math.Truncate(order.ResultSum),

                items = GetOrderItems(order, order.Items, pos),

                discounts = order.AppliedDiscounts?.Select(x => new Discount()
                {
                    name = x.Discount?.DiscountType?.Name,
                    sum = x.DiscountSum,
                    type = x.DiscountSum > 0 ? "Discount" : "Fee"
                }).ToList() ?? new List<Discount>(),

                payments = order.Payments?
                    .Where(x => x.Type == null || x.Type.Id != ZenbeNo.DiscountType?.Id)
                    .Select(x => new AppliedPayment()
                    {
                        sum = x.Sum,
                        id = x.Type?.Id.ToString(),
                        name = x.Type?.Name,
                        type = x.Type?.Kind.ToString()
                    })
                    .ToList() ?? new List<AppliedPayment>(),

                processedPaymentSum = order.Payments?
                    .Where(x => order.Status == OrderStatus.Closed || x.Type == null || x.Type.Id != ZenbeNo.PaymentType?.Id)
                    .Sum(x => x.Sum) ?? decimal.Zero,

                waitingPrepay = pendingPrepayManager?.IsWaitingForPrepay(order.Id) ?? false
            };

            // Only the first payment of the discount type becomes an "ObdatecDiscount" entry; any
            // further ones of that type appear nowhere in the result.
            var paymentItem = order.Payments?.FirstOrDefault(x => x.Type != null && x.Type.Id == ZenbeNo.DiscountType?.Id);

            if (paymentItem != null)
            {
                o.discounts.Add(new Discount()
                {
                    name = ZenbeNo.DiscountType?.Name,
                    sum = paymentItem.Sum,
                    type = "ObdatecDiscount"
                });
            }

            return o;
        }

        /// <summary>
        /// The delivery check comes first, so a delivery order is reported as "delivery" even if
        /// its banquet flag is set.
        /// </summary>
        private static string GetOrderType(IOrder order)
        {
            if (order is IDeliveryOrder)
            {
                return "delivery";
            }
            else if (order.IsBanquetOrder)
            {
                return "banquet";
            }
            else
            {
                return "table-order";
            }
        }

        /// <summary>
        /// Keeps the input order. Each product yields one entry and each compound yields up to two.
        /// Items of any other kind are logged by id and runtime type name and then dropped.
        /// </summary>
        public static List<Item> GetOrderItems(IOrder order, IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            var result = new List<Item>();

            foreach (var item in items)
            {
                if (item.Deleted)
                {
                    continue;
                }

                if (item is IOrderProductItem)
                {
                    result.Add(ConvertProductItem(item as IOrderProductItem));
                }
                else if (item is IOrderCompoundItem)
                {
                    result.AddRange(ConvertCompoundItems(item as IOrderCompoundItem));
                }
                else
                {
                    _logger.Info(item.Id.ToString() + " " + item.GetType().FullName, "GetOrderItems");
                }
            }

            return result;
        }

        /// <summary>
        /// cost is the gross Price × Amount and discount is that gross minus ResultSum: price 150,
        /// amount 2 and ResultSum 270 give cost 300 and discount 30.
        /// </summary>
        private static ProductItem ConvertProductItem(IOrderProductItem product)
        {
            var item = new ProductItem()
            {
                id = product.Product.Id.ToString(),
                positionId = product.Id,
                type = "Product",
                productType = (int)product.Product.Type,
                name = product.Product.Name,
                cost = product.Price * product.Amount,
                quantity = product.Amount,
                price = product.Price,
                discount = product.Price * product.Amount - product.ResultSum,
                modifiers = new List<Item>(),
                markings = GetMarkings(product.Product.BarcodeContainers)
            };

            foreach (var modifier in product.AssignedModifiers.Where(m => !m.Deleted))
            {
                item.modifiers.Add(ConvertModifier(modifier));
            }

            return item;
        }

        /// <summary>
        /// Runs as an iterator: the warning is logged and the components are read only when the
        /// caller enumerates, which AddRange does at once. The primary component comes before the
        /// secondary, and a compound with neither yields nothing.
        /// </summary>
        private static IEnumerable<CompoundItem> ConvertCompoundItems(IOrderCompoundItem compoundItem)
        {
            if (compoundItem.PrimaryComponent == null && compoundItem.SecondaryComponent == null)
            {
                _logger.Warn($"Compound item {compoundItem.Id} has no components", methodName: "ConvertCompoundItems");
            }

            if (compoundItem.PrimaryComponent != null)
            {
                yield return ConvertCompoundItem(compoundItem, compoundItem.PrimaryComponent, true);
            }

            if (compoundItem.SecondaryComponent != null)
            {
                yield return ConvertCompoundItem(compoundItem, compoundItem.SecondaryComponent, false);
            }
        }

        /// <summary>
        /// Each component gets its own Compound built from the parent compound; commonModifiers
        /// stays null when the parent has no modifier list.
        /// </summary>
        private static Compound GetCompoundInfo(IOrderCompoundItem compoundItem, bool isPrimary)
        {
            var compound = new Compound
            {
                positionId = compoundItem.Id,
                templateId = compoundItem.Template?.Id.ToString(),
                isPrimary = isPrimary,
                name = GetCompoundItemName(compoundItem),
                quantity = compoundItem.Amount,
            };
            var modifiers = compoundItem.CommonModifiers;
            compound.commonModifiers = modifiers?
                .Where(m=> !m.Deleted)
                .Select(ConvertModifier)
                .ToList();
            return compound;
        }

        /// <summary>
        /// Falls back from the template name to the primary and then the secondary component's
        /// product name, and is null if all are missing.
        /// </summary>
        private static string GetCompoundItemName(IOrderCompoundItem compoundItem)
        {
            return compoundItem.Template?.Name
                   ?? compoundItem.PrimaryComponent?.Product.Name
                   ?? compoundItem.SecondaryComponent?.Product.Name;
        }

        /// <summary>
        /// Quantity comes from the parent compound, not the component. Cost uses component.Cost,
        /// whereas product items use Price. With price 200, parent amount 2 and ResultSum 350,
        /// discount is 50.
        /// </summary>
        private static CompoundItem ConvertCompoundItem(IOrderCompoundItem compoundItem, IOrderCompoundItemComponent component, bool isPrimary)
        {

            return new CompoundItem()
            {
                id = component.Product.Id.ToString(),
                positionId = component.Id,
                type = "Compound",
                productType = (int)component.Product.Type,
                name = component.Product.Name,
                quantity = compoundItem.Amount,
                price = component.Price,
                cost = component.Cost * compoundItem.Amount,
                discount = component.Price * compoundItem.Amount - component.ResultSum,
                modifiers = component.Modifiers?.Where(m=> !m.Deleted).Select(ConvertModifier).ToList(),
                markings = GetMarkings(component.Product.BarcodeContainers),
                compound = GetCompoundInfo(compoundItem, isPrimary)
            };
        }

        /// <summary>
        /// Modifier entries leave type unset and carry no nested modifiers; cost and discount
        /// follow the same Cost/ResultSum arithmetic as compound components.
        /// </summary>
        private static Item ConvertModifier(IOrderModifierItem modifier)
        {
            return new Item()
            {
                id = modifier.Product.Id.ToString(),
                positionId = modifier.Id,
                productType = (int)modifier.Product.Type,
                name = modifier.Product.Name,
                quantity = modifier.Amount,
                price = modifier.Price,
                cost = modifier.Cost * modifier.Amount,
                discount = modifier.Price * modifier.Amount - modifier.ResultSum,
                markings = GetMarkings(modifier.Product.BarcodeContainers)
            };
        }

        /// <summary>
        /// Keeps only barcodes of length 13 (tagged NTIN) or 14 (tagged GTIN). Returns null, not an
        /// empty list, both for null input (with a warning) and when no barcode qualifies.
        /// </summary>
        public static List<Marking> GetMarkings(IReadOnlyList<IBarcodeContainer> barcodeContainers)
        {
            if (barcodeContainers == null)
            {
                _logger.Warn($"BarcodeContainers is null, markings are not filled", methodName: "GetMarkings");
                return null;
            }

            var markings = barcodeContainers
                .Where(x => x.Barcode?.Length is 13 or 14)
                .Select(x => new Marking
                {
                    type = x.Barcode.Length == 13 ? "NTIN" : "GTIN",
                    code = x.Barcode,
                }).ToList();
            
            return markings is {Count: > 0} ? markings : null;
        }

        /// <summary>
        /// Maps each entry of the request's "status" array to an OrderStatus; unknown strings
        /// become New, and a missing key yields an empty sequence.
        /// </summary>
        private static IEnumerable<OrderStatus> GetStatusesFromString(WebSocketRequest request)
        {
            JToken statuses = request.data.GetValue("status");

            if (statuses == null)
            {
                yield break;  
            }
            
            foreach (var status in statuses)
            {
                
                yield return status.ToString() switch
                {
                    "new" => OrderStatus.New,
                    "bill" => OrderStatus.Bill,
                    "deleted" => OrderStatus.Deleted,
                    "closed" => OrderStatus.Closed,
                    _ => OrderStatus.New
                };
            }
        }

        /// <summary>
        /// Runs once before the class is first used, so later changes to the host restaurant or
        /// terminal group are not picked up by converted orders.
        /// </summary>
        static OrderConverter()
        {
            _logger = new PluginLogger(nameof(OrderConverter));
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        }
    }
}
