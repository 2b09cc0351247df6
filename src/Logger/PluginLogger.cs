/*
 * Writes plugin messages to PluginContext.Log with a "[className:caller]" prefix, where
 * CallerMemberName fills in caller unless it is passed explicitly. Order and kitchen order
 * overloads put the order number and id before the text. The Guid overloads put "Order id: ..."
 * there instead. The short-named methods (Info, Warn, ErrorOrder and so on) forward their
 * methodName as the caller, so the prefix names the original caller rather than the forwarding
 * method. Exceptions are appended as ". Ex: " plus their full ToString().
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ZenbeNo.Logger
{
    /// <summary>
    /// Keeps no state beyond the name passed in, which only feeds the prefix.
    /// </summary>
    public class PluginLogger
    {
        private readonly string className;

        public PluginLogger(string className)
        {
            this.className = className;
        }

        public void SignedInfo(string message, [CallerMemberName] string caller = "")
        {
            // The cast to IOrder picks the IOrder overload of BuildMessageWithOrder; a bare null
            // would be ambiguous between the IOrder and IKitchenOrder overloads.
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, (IOrder)null)}");
        }

        public void SignedInfo(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// Writes only the prefix and a trailing space, e.g. "[LogSenderProvider:Run] ".
        /// </summary>
        public void SignedInfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", (IOrder)null)}");
        }

        public void SignedInfoCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        public void SignedInfo(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }
        
        public void SignedInfoCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        /// <summary>
        /// Routes through the IOrder overload with a null order, so the output is the prefixed
        /// message plus any exception text.
        /// </summary>
        public void SignedWarn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            SignedWarn(message, (IOrder)null, ex, caller);
        }

        public void SignedWarn(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            SignedWarn(message, order, (Exception)null, caller);
        }

        public void SignedWarn(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            SignedWarn(message, order, (Exception)null, caller);
        }

        public void SignedWarn(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            // Example: message "x", order number 5 and exception e give "[cls:caller] Order: 5
            // (id: ...). x. Ex: " followed by e.ToString().
            PluginContext.Log.Warn($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}" + (ex == null ? "" : $". Ex: {ex.ToString()}"));
        }

        public void SignedWarn(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}" + (ex == null ? "" : $". Ex: {ex.ToString()}"));
        }

        public void SignedError(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            SignedError(message, (IOrder)null, ex, caller);
        }

        public void SignedError(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            SignedError(message, order, (Exception)null, caller);
        }

        public void SignedError(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            SignedError(message, order, (Exception)null, caller);
        }

        public void SignedError(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            // With no exception only the prefixed message is written; otherwise the exception text
            // follows, in the same layout as SignedWarn.
            if (ex == null)
            {
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}. Ex: {ex.ToString()}");
            }
        }

        public void SignedError(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{className}:{caller}] {BuildMessageWithOrder(message, order)}. Ex: {ex.ToString()}");
            }
        }

        /// <summary>
        /// methodName is passed on explicitly to keep the original caller's name; without it,
        /// CallerMemberName would supply "Info", the name of this forwarding method.
        /// </summary>
        public void Info(string message, [CallerMemberName] string methodName = "") => SignedInfo(message, methodName);

        public void Warn(string message, Exception ex = null, [CallerMemberName] string methodName = "") => SignedWarn(message, ex, methodName);

        public void Error(string message, Exception ex = null, [CallerMemberName] string methodName = "") => SignedError(message, ex, methodName);

        public void InfoCallerOnly([CallerMemberName] string methodName = "") => SignedInfoCallerOnly(methodName);

        public void InfoOrder(string message, IOrder order, [CallerMemberName] string methodName = "") => SignedInfo(message, order, methodName);

        /// <summary>
        /// The Guid is folded into the text, e.g. "Order id: &lt;guid&gt;. text", and the result is
        /// logged as a plain message without order details.
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string methodName = "") => SignedInfo(BuildMessageWithOrderId(message, orderId), methodName);

        public void WarnOrder(string message, IOrder order, [CallerMemberName] string methodName = "") => SignedWarn(message, order, methodName);

        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string methodName = "") => SignedWarn(message, order, ex, methodName);

        /// <summary>
        /// The cast selects the SignedWarn overload with an exception parameter; a bare null would
        /// be ambiguous with the IOrder and IKitchenOrder ones.
        /// </summary>
        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string methodName = "") => SignedWarn(BuildMessageWithOrderId(message, orderId), (Exception)null, methodName);

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string methodName = "") => SignedWarn(BuildMessageWithOrderId(message, orderId), ex, methodName);

        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string methodName = "") => SignedError(message, order, methodName);

        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string methodName = "") => SignedError(message, order, ex, methodName);

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string methodName = "") => SignedError(BuildMessageWithOrderId(message, orderId), (Exception)null, methodName);

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string methodName = "") => SignedError(BuildMessageWithOrderId(message, orderId), ex, methodName);

        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            return $"Order id: {orderId}. {message}";
        }

        /// <summary>
        /// Without an order the message is returned untouched. With an order and empty text only
        /// the order part is returned, so no dangling ". " separator appears.
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
                return message;
            
            if (string.IsNullOrEmpty(message))
                return BuildOrderMessage(order);

            return $"{BuildOrderMessage(order)}. {message}";
        }

        /// <summary>
        /// Produces "Order: &lt;Number&gt; (id: &lt;Id&gt;)", or an empty string for a null order.
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
                return "";

            return $"Order: {order.Number} (id: {order.Id})";
        }

        private string BuildMessageWithOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
                return message;
            
            if (string.IsNullOrEmpty(message))
                return BuildOrderMessage(order);

            return $"{BuildOrderMessage(order)}. {message}";
        }
        
        /// <summary>
        /// Same layout as the IOrder version but labelled "KOrder", so kitchen orders can be told
        /// apart in the log.
        /// </summary>
        private string BuildOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
                return "";

            return $"KOrder: {order.Number} (id: {order.Id})";
        }
    }
}
