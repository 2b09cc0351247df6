/*
 * Wraps a list of Waiter entries in a single waiters property.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class GetWaitersData
    {
        public List<Waiter> waiters { get; set; }
    }
}
