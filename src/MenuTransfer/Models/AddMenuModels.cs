using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer.Models
{
    /// <summary>
    /// Adds the menu tree, serialized to a JSON string, and its capture time to the common request fields.
    /// </summary>
    public class AddMenuRequest : BaseReqRespModel
    {
        public DateTime timestamp { get; set; }
        public string data { get; set; }
    }

    /// <summary>
    /// The success flag is checked together with the HTTP status.
    /// </summary>
    public class AddMenuResponse
    {
        public bool success { get; set; }

        public string description { get; set; }
    }

    public class MenuSnapshot
    {
        public DateTime timestamp { get; set; }
        public MenuTreeDto data { get; set; }
    }

    /// <summary>
    /// One menu group (null at the root) with its products, compounds and subgroups.
    /// </summary>
    public class MenuTreeDto
    {
        public MenuProductGroupDto group { get; set; }
        public List<MenuTransferProductDto> products { get; set; }
        public List<MenuCompoundDto> compounds { get; set; }
        public List<MenuTreeDto> childGroups { get; set; }
    }

    /// <summary>
    /// A flat copy of a product group's fields.
    /// </summary>
    public class MenuProductGroupDto
    {
        public Guid id { get; set; }
        public string name { get; set; }

        /// <summary>
        /// A null group (the menu root) gives null.
        /// </summary>
        public static MenuProductGroupDto From(IProductGroup group)
        {
            if (group == null)
                return null;

            return new MenuProductGroupDto
            {
                id = group.Id,
                name = group.Name
            };
        }
    }

    public class MenuTransferProductDto
    {
        public MenuProductDto product { get; set; }
        public List<MenuGroupModifierDto> groupModifiers { get; set; }
        public List<MenuSimpleModifierDto> simpleModifiers { get; set; }
        /// <summary>
        /// Null when the product has no scale.
        /// </summary>
        public List<MenuProductSizeDto> sizes { get; set; }
    }

    public class MenuProductSizeDto
    {
        public MenuSizeDto size { get; set; }
        public decimal? price { get; set; }
    }

    /// <summary>
    /// A flat copy of a product size's fields and whether it is available for sale.
    /// </summary>
    public class MenuSizeDto
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public bool isAvailableForSale { get; set; }

        public static MenuSizeDto From(IProductSize size, bool isAvailableForSale)
        {
            if (size == null)
                return null;

            return new MenuSizeDto
            {
                id = size.Id,
                name = size.Name,
                isAvailableForSale = isAvailableForSale
            };
        }
    }
}
