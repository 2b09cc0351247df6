// Stand-in for the host program's SDK: the seed of the in-memory front, used by the example host and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.StandIn
{
    public partial class StandInFront
    {
        private static Guid Id(int n) => new Guid(n, 0, 0, new byte[8]);

        private static SimpleModifier Modifier(Product product, int menuIndex) =>
            new SimpleModifier { Product = product, MaximumAmount = 3, MenuIndex = menuIndex };

        /// <summary>
        /// A restaurant whose terminals group has a main and a second terminal, one section with tables
        /// and a schema, users, a menu, an order type, a delivery cancel cause, payment types and an
        /// open cafe session. pin is the PIN of the administrator: the plug-in's setting `pin`.
        /// PluginContext is set up as on the main terminal.
        /// </summary>
        public static StandInFront Seed(string pin = "", string integrationRoot = null)
        {
            var front = new StandInFront(integrationRoot) { Restaurant = new Restaurant { DepartmentId = Id(1), CrmId = 1001 } };
            front.Integration.ApplicationVersion = "8.4.1";
            front.MainTerminal = new Terminal { Id = Id(11), Number = 1, Name = "Main terminal", Address = "main-terminal.test", PointOfSale = new PointOfSale { Name = "Cash register 1" } };
            front.SecondTerminal = new Terminal { Id = Id(12), Number = 2, Name = "Second terminal", Address = "second-terminal.test", PointOfSale = new PointOfSale { Name = "Cash register 2" } };
            front.Group = new TerminalsGroup { Id = Id(10), Name = "Hall terminals", MainTerminal = front.MainTerminal, Terminals = { front.MainTerminal, front.SecondTerminal } };

            var tables = Enumerable.Range(1, 4).Select(n => new Table { Id = Id(20 + n), Number = n, Name = "Table " + n, IsActive = n < 4 }).ToList();
            var hall = new RestaurantSection
            {
                Id = Id(20), Name = "Main hall", TerminalsGroup = front.Group, Tables = tables,
                Schema = new SectionSchema
                {
                    Width = 800, Height = 600, Version = 3,
                    MarkElements = new[] { new MarkElement { Text = "Bar", Font = new Font { FontFamily = "Arial", Size = 14, FontStyle = "Bold" }, Color = new Color { A = 255 }, X = 20, Y = 20, Width = 120, Height = 30 } },
                    TableElements = tables.Select(t => new TableElement { Table = t, X = 150 * t.Number, Y = 200, Width = 100, Height = 100 }).ToList(),
                    RectangleElements = new[] { new ShapeElement { Color = new Color { A = 255, R = 200, G = 200, B = 200 }, Y = 550, Width = 800, Height = 50 } },
                    EllipseElements = new[] { new ShapeElement { Color = new Color { A = 255, G = 128 }, X = 700, Y = 20, Z = 1, Width = 60, Height = 60 } }
                }
            };
            front.Sections = new List<RestaurantSection> { hall };

            var manager = new Role { Name = "Manager", Permissions = new[] { "ASSIGN_ORDER_TO_WAITER", "EDIT_OTHER_WAITERS_ORDERS" } };
            var waiter = new Role { Name = "Waiter" };
            var cashier = new Role { Name = "Cashier" };
            front.Users = new List<User>
            {
                new User { Id = Id(31), Name = "Administrator", Pin = pin, CellPhone = "+10000000031", IsSessionOpen = true, Roles = { manager } },
                new User { Id = Id(32), Name = "Anna", Pin = "3201", CellPhone = "+10000000032", IsSessionOpen = true, Roles = { waiter } },
                new User { Id = Id(33), Name = "Boris", Pin = "3301", CellPhone = "+10000000033", Roles = { waiter } },
                new User { Id = Id(34), Name = "Clara", Pin = "3401", IsSessionOpen = true, Roles = { cashier } },
            };
            front.CurrentUser = front.Users[3];

            var small = new ProductSize { Id = Id(41), Name = "Small" };
            var large = new ProductSize { Id = Id(42), Name = "Large" };
            var inMenu = new[] { hall };
            var cheese = new Product { Id = Id(51), Name = "Cheese", Price = 30 };
            var ketchup = new Product { Id = Id(52), Name = "Ketchup", Price = 10 };
            var mayonnaise = new Product { Id = Id(53), Name = "Mayonnaise", Price = 15 };
            var toppings = new ProductGroup { Id = Id(61), Name = "Toppings", Products = { cheese } };
            var sauces = new ProductGroup { Id = Id(62), Name = "Sauces", Products = { ketchup, mayonnaise } };
            var sauce = new GroupModifier { ProductGroup = sauces, Items = new[] { Modifier(ketchup, 0), Modifier(mayonnaise, 1) } };
            var halves = new CompoundTemplate
            {
                Id = Id(71), Name = "Pizza of two halves", AllowProductsCombining = true,
                CommonSimpleModifiers = new[] { Modifier(cheese, 0) }, SplittableGroupModifiers = new[] { sauce }
            };
            var coffee = new Product
            {
                Id = Id(81), Name = "Coffee", Price = 100, MenuSections = inMenu, Scale = new ProductScale { Sizes = { small, large } },
                SizePrices = { [small.Id] = 100, [large.Id] = 150 }, BarcodeContainers = new[] { new Barcode { Value = "4600000000017" } }
            };
            var tea = new Product { Id = Id(82), Name = "Tea", Price = 60, MenuSections = inMenu };
            var burger = new Product { Id = Id(83), Name = "Burger", Price = 300, MenuSections = inMenu, SimpleModifiers = new[] { Modifier(cheese, 0) }, GroupModifiers = new[] { sauce } };
            var margherita = new Product { Id = Id(84), Name = "Margherita", Price = 400, MenuSections = inMenu, Template = halves };
            var pepperoni = new Product { Id = Id(85), Name = "Pepperoni", Price = 500, MenuSections = inMenu, Template = halves };
            var drinks = new ProductGroup { Id = Id(63), Name = "Drinks", Products = { coffee, tea } };
            var food = new ProductGroup { Id = Id(64), Name = "Food", Products = { burger, margherita, pepperoni } };
            front.Menu = new HierarchicalMenu { ProductGroups = new[] { drinks, food, toppings, sauces }, Products = new Product[0] };
            front.Products = new List<Product> { coffee, tea, burger, margherita, pepperoni, cheese, ketchup, mayonnaise };

            front.OrderTypes = new List<OrderType> { new OrderType { Id = Id(91), Name = "Delivery by client", OrderServiceType = OrderServiceTypes.DeliveryByClient } };
            front.CancelCauses = new List<DeliveryCancelCause> { new DeliveryCancelCause { Name = "No prepayment" } };
            front.PaymentTypes = new List<PaymentType> { new PaymentType { Id = Id(101), Name = "Cash" }, new PaymentType { Id = Id(102), Name = "Card" } };
            front.CafeSessions.Add(new CafeSession { Id = Id(111), Number = 1, OpenTime = DateTime.Now.AddMinutes(-1) });
            front.Use(front.MainTerminal);
            return front;
        }
    }
}
