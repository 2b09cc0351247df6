/*
 * Converts a host group modifier into a serializable form: its owning group through
 * MenuProductGroupDto.From, and each selectable item's product through MenuProductDto.From.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Models;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer
{
    /// <summary>
    /// Группа модификаторов: группа-владелец и продукты, которые из неё можно выбрать.
    /// </summary>
    public class MenuGroupModifierDto
    {
        public MenuProductGroupDto productGroup { get; set; }
        public List<MenuProductDto> items { get; set; }

        public static MenuGroupModifierDto From(IGroupModifier modifier)
        {
            if (modifier == null)
                return null;

            // A modifier whose Items is null gives null items, not an empty list.
            return new MenuGroupModifierDto
            {
                productGroup = MenuProductGroupDto.From(modifier.ProductGroup),
                items = modifier.Items?.Select(item => MenuProductDto.From(item.Product)).ToList()
            };
        }
    }
}
