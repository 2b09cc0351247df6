// Stand-in for the host program's SDK: extension helpers, written from the plug-in's calls.
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    public static class OperationArgumentExtensions
    {
        public static string TryGetTerminalAddress(this ITerminal terminal) => terminal.Address;

        public static ISectionSchema TryGetSectionSchema(this IRestaurantSection section) => section.Schema;
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class EditSessionExtensions
    {
        /// <summary>The submitted order made from the stub.</summary>
        public static IOrder Get(this ISubmittedEntities entities, IOrderStub stub) => entities.GetOrder(stub);
    }
}
