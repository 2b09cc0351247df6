/*
 * Flat copy of a menu product's fields, built from an IProduct by the static From factory. The
 * category objects are assigned as the same references, not copied, and the remaining values are
 * copied one to one.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class MenuProductDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public decimal Price { get; set; }

        public bool CanSetOpenPrice { get; set; }

        public ProductType Type { get; set; }

        public IProductCategory Category { get; set; }

        public IProductItemCategory ItemCategory { get; set; }

        public bool IsActive { get; set; }

        public static MenuProductDto From(IProduct product)
        {
            // A null product gives a null result rather than an exception, so callers must check
            // the return value.
            if (product is null)
            {
                return null;
            }

            return new MenuProductDto()
            {
                Id = product.Id,
                Name = product.Name,
                Description = product.Description,
                Price = product.Price,
                CanSetOpenPrice = product.CanSetOpenPrice,
                Type = product.Type,
                Category = product.Category,
                ItemCategory = product.ItemCategory,
                IsActive = product.IsActive,
            };
        }
    }
}
