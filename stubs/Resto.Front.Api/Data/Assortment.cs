// Stand-in for the host program's SDK: the menu (products, groups, sizes, modifiers, templates), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Description { get; }
        decimal Price { get; }
        bool CanSetOpenPrice { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        IProductItemCategory ItemCategory { get; }
        bool IsActive { get; }
        /// <summary>The compound item template the product belongs to, or null.</summary>
        ICompoundItemTemplate Template { get; }
        /// <summary>The size scale, or null when the product has no sizes.</summary>
        IProductScale Scale { get; }
        IReadOnlyList<IBarcodeContainer> BarcodeContainers { get; }
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSections();
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers();
        IReadOnlyList<IGroupModifier> GetGroupModifiers();
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IProductGroup> GetChildGroups();
        IReadOnlyList<IProduct> GetChildProducts();
    }

    public interface IProductCategory
    {
    }

    public interface IProductItemCategory
    {
    }

    public interface IProductScale
    {
    }

    public interface IProductSize
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPriceCategory
    {
    }

    public interface IBarcodeContainer
    {
        string Barcode { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
        int MenuIndex { get; }
    }

    /// <summary>A group of modifiers; Items are the products of the group.</summary>
    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<ISimpleModifier> Items { get; }
    }

    public interface ICompoundItemTemplate
    {
        Guid Id { get; }
        string Name { get; }
        bool AllowProductsCombining { get; }
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers();
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers();
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers();
        IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers();
    }

    /// <summary>The menu: the root groups and the products outside any group.</summary>
    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProductGroup> ProductGroups { get; }
        IReadOnlyList<IProduct> Products { get; }
    }

    /// <summary>Key of the stop list's remaining amounts; ProductSize is null for a product without sizes.</summary>
    public sealed class ProductAndSize
    {
        public ProductAndSize(IProduct product, IProductSize productSize)
        {
            Product = product;
            ProductSize = productSize;
        }

        public IProduct Product { get; }
        public IProductSize ProductSize { get; }
    }
}
