// Stand-in for the host program's SDK: screens, kitchen orders, journal events, cheques and transfer objects, written from the plug-in's calls.
using System.Xml.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderPayScreen : IScreenWithOrder
    {
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder
    {
        System.Guid Id { get; }
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.JournalEvents
{
    public enum Severity { Info, Operational }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>What a plug-in adds to a bill cheque.</summary>
    public class BillCheque
    {
        /// <summary>Markup printed after the footer.</summary>
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    /// <summary>The default (0) means no split is needed.</summary>
    public enum CheckSplitRequiredResult { Required = 1 }

    public class CheckSplitResultDto
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        /// <summary>The cash register the order is paid at.</summary>
        public IPointOfSale PointOfSale { get; set; }
    }
}
