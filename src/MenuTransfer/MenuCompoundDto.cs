using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer
{
    /// <summary>
    /// Описание комбо-набора, передаваемого в облако Obdatec.
    /// Модификаторы могут быть обычными группами (groupModifier) и одиночными позициями (simpleModifier).
    /// </summary>
    public sealed class MenuCompoundDto
    {
        public Guid templateId { get; set; }
        public string templateName { get; set; }
        public bool allowProductsCombining { get; set; }
        /// <summary>
        /// These lists stay null unless filled, so readers must handle null as well as empty.
        /// </summary>
        public List<Guid> componentProductIds { get; set; }

        /// <summary>
        /// Обычные (не разделяемые) группы модификаторов.
        /// </summary>
        public List<MenuGroupModifierDto> commonGroupModifiers { get; set; }

        /// <summary>
        /// Обычные (не разделяемые) одиночные потребительские позиции (simpleModifier).
        /// </summary>
        public List<MenuSimpleModifierDto> commonSimpleModifiers { get; set; }

        /// <summary>
        /// Разделяемые (splittable) группы модификаторов.
        /// </summary>
        public List<MenuGroupModifierDto> splittableGroupModifiers { get; set; }

        /// <summary>
        /// Разделяемые (splittable) одиночные потребительские позиции (simpleModifier).
        /// </summary>
        public List<MenuSimpleModifierDto> splittableSimpleModifiers { get; set; }
    }

    /// <summary>
    /// Одиночная потребительская позиция (simpleModifier) внутри комбо-набора.
    /// </summary>
    public class MenuSimpleModifierDto
    {
        public MenuProductDto product { get; set; }
        /// <summary>
        /// Amount limits are copied as given, without checking that minimum, default and maximum
        /// are ordered.
        /// </summary>
        public int minimumAmount { get; set; }
        public int maximumAmount { get; set; }
        public int defaultAmount { get; set; }
        public int freeOfChargeAmount { get; set; }
        public bool amountIndependentOfParentAmount { get; set; }
        /// <summary>
        /// Copied unchanged from the modifier, so menu ordering follows the source menuIndex.
        /// </summary>
        public int menuIndex { get; set; }

        /// <summary>
        /// A null modifier gives null, so callers building lists may get null entries.
        /// </summary>
        public static MenuSimpleModifierDto From(ISimpleModifier modifier)
        {
            if (modifier == null)
                return null;

            return new MenuSimpleModifierDto
            {
                product = MenuProductDto.From(modifier.Product),
                minimumAmount = modifier.MinimumAmount,
                maximumAmount = modifier.MaximumAmount,
                defaultAmount = modifier.DefaultAmount,
                freeOfChargeAmount = modifier.FreeOfChargeAmount,
                amountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount,
                menuIndex = modifier.MenuIndex
            };
        }
    }
}
