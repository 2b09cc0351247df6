using System.Linq;
using Xunit;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    [Collection(CloudServerCollection.Name)]
    public class OrderCommandsTests
    {
        private readonly CloudServerFixture cloud;

        public OrderCommandsTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void CreateOrder_ForATableWithTwoProducts_IsReturnedByGetOrder()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var table = plugin.Front.Sections[0].Tables[0];
                var coffee = plugin.Front.Products.First(p => p.Name == "Coffee");
                var tea = plugin.Front.Products.First(p => p.Name == "Tea");

                var created = plugin.Run("CREATE_ORDER", new
                {
                    tableIds = new[] { table.Id },
                    calculateDiscountsPause = 0,
                    items = new object[]
                    {
                        new { type = "Product", productId = coffee.Id, amount = 2, productSizeId = ((Resto.Front.Api.StandIn.ProductScale)coffee.Scale).Sizes[1].Id },
                        new { type = "Product", productId = tea.Id, amount = 1 },
                    }
                });
                Assert.True(created.Value<bool>("success"), created.ToString());
                var orderId = created["data"].Value<string>("id");

                var found = plugin.Run("GET_ORDER", new { orderId });

                Assert.True(found.Value<bool>("success"), found.ToString());
                var order = found["data"]["orders"].Single();
                Assert.Equal(orderId, order.Value<string>("id"));
                Assert.Equal(new[] { "Coffee", "Tea" }, order["items"].Select(i => i.Value<string>("name")).ToArray());
                Assert.Equal(2 * 150 + 60, order.Value<decimal>("sum"));
            }
        }
    }
}
