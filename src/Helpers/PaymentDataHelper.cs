/*
 * Stores a PaymentData record, an id plus an optional name, as JSON in the custom data of external
 * payment items and reads it back. Find looks through an order's payments of one type and returns
 * the first record whose id matches a request id. It relies on Get to parse each payment and on
 * IsSameRequest to compare.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using System;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    public static class PaymentDataHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PaymentDataHelper));

        public static PaymentData Create(Guid uuid, string name = null)
        {
            return new PaymentData
            {
                id = uuid,
                name = name,
            };
        }

        /// <summary>
        /// Returns null when the item is null, is not an external payment, has no custom data, or
        /// holds JSON that fails to parse; the last case is also logged.
        /// </summary>
        public static PaymentData Get(IPaymentItem paymentItem)
        {
            var customData = (paymentItem?.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
            if (string.IsNullOrEmpty(customData))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<PaymentData>(customData);
            }
            catch (JsonException exception)
            {
                _logger.Warn($"Can not parse payment data of payment '{paymentItem.Type?.Name}': {customData}", exception, nameof(Get));
                return null;
            }
        }

        /// <summary>
        /// Payments are matched by type id, and the first one whose stored id equals requestId is
        /// returned.
        /// </summary>
        public static PaymentData Find(IOrder order, IPaymentType paymentType, Guid requestId)
        {
            if (order?.Payments == null || paymentType == null)
            {
                return null;
            }

            var payments = order.Payments.Where(x => x.Type.Id == paymentType.Id);
            foreach (var payment in payments)
            {
                var paymentData = Get(payment);
                if (IsSameRequest(paymentData, requestId))
                {
                    return paymentData;
                }
            }

            return null;
        }

        public static bool IsSameRequest(PaymentData paymentData, Guid requestId)
        {
            return paymentData != null && paymentData.id == requestId;
        }
    }
}
