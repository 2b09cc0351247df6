/*
 * Subscribes to bill cheque printing when constructed and, for each order, returns markup placed
 * after the cheque footer: two centered text lines, a QR code of the configured URL with the order
 * id appended, then two more centered lines. Dispose ends the subscription.
 */
using System;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Properties;

namespace Resto.Front.Api.ZenbeNo.Cheque
{
    /// <summary>
    /// Adds the payment QR footer to bill cheques while it is subscribed.
    /// </summary>
    public class BillChequePrinter : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BillChequePrinter));
        private readonly IDisposable subscription;

        public BillChequePrinter()
        {
            // The handle is kept so Dispose can end it. Settings are read on each print, not here,
            // so a change applies to later cheques.
            subscription = PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting);
        }

        private BillCheque BillChequePrinting(Guid orderId)
        {
            // No QR is added when printing is off or no URL is set.
            if (!Settings.Default.print_precheque || string.IsNullOrWhiteSpace(Settings.Default.precheque_url))
            {
                return null;
            }

            _logger.InfoOrder("Add QR to bill cheque", orderId);
            XElement after = new XElement("doc");
            after.Add(new XElement("center", "Obdatec Мейрамханалар"));
            after.Add(new XElement("center", "шот төлеу және шайпұл беру"));
            // The id is appended with no separator: a URL ending in "/pay/" is followed directly
            // by the Guid in its default hyphenated form.
            after.Add(new XElement("qrcode", Settings.Default.precheque_url + orderId));
            after.Add(new XElement("center", "Obdatec Рестораны"));
            after.Add(new XElement("center", "оплата счета и чаевые"));

            return new BillCheque()
            {
                AfterFooter = after
            };
        }

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
