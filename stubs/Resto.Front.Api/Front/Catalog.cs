// Stand-in for the host program's SDK: the in-memory front's menu, organization and users, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The price without a size, and of sizes missing from SizePrices.</summary>
        public decimal Price { get; set; }
        public Dictionary<Guid, decimal> SizePrices { get; } = new Dictionary<Guid, decimal>();
        public bool CanSetOpenPrice { get; set; }
        public ProductType Type { get; set; }
        public IProductCategory Category { get; set; }
        public IProductItemCategory ItemCategory { get; set; }
        public bool IsActive { get; set; } = true;
        public ICompoundItemTemplate Template { get; set; }
        public IProductScale Scale { get; set; }
        public IReadOnlyList<IBarcodeContainer> BarcodeContainers { get; set; } = new IBarcodeContainer[0];
        public IReadOnlyList<IRestaurantSection> MenuSections { get; set; } = new IRestaurantSection[0];
        public IReadOnlyList<ISimpleModifier> SimpleModifiers { get; set; } = new ISimpleModifier[0];
        public IReadOnlyList<IGroupModifier> GroupModifiers { get; set; } = new IGroupModifier[0];
        public List<IProductSize> DisabledSizes { get; } = new List<IProductSize>();
        /// <summary>The cash register that sells it; null: the terminal's.</summary>
        public PointOfSale PointOfSale { get; set; }

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSections() => MenuSections;
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers() => SimpleModifiers;
        public IReadOnlyList<IGroupModifier> GetGroupModifiers() => GroupModifiers;

        internal decimal PriceOf(IProductSize size) => size != null && SizePrices.TryGetValue(size.Id, out var price) ? price : Price;
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<ProductGroup> Groups { get; } = new List<ProductGroup>();
        public List<Product> Products { get; } = new List<Product>();

        public IReadOnlyList<IProductGroup> GetChildGroups() => Groups;
        public IReadOnlyList<IProduct> GetChildProducts() => Products;
    }

    public class ProductScale : IProductScale
    {
        public List<IProductSize> Sizes { get; } = new List<IProductSize>();
    }

    public class ProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Barcode : IBarcodeContainer
    {
        string IBarcodeContainer.Barcode => Value;
        public string Value { get; set; }
    }

    public class SimpleModifier : ISimpleModifier
    {
        public IProduct Product { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int DefaultAmount { get; set; }
        public int FreeOfChargeAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public int MenuIndex { get; set; }
    }

    public class GroupModifier : IGroupModifier
    {
        public IProductGroup ProductGroup { get; set; }
        public IReadOnlyList<ISimpleModifier> Items { get; set; }
    }

    public class CompoundTemplate : ICompoundItemTemplate
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool AllowProductsCombining { get; set; }
        public IReadOnlyList<IGroupModifier> CommonGroupModifiers { get; set; } = new IGroupModifier[0];
        public IReadOnlyList<ISimpleModifier> CommonSimpleModifiers { get; set; } = new ISimpleModifier[0];
        public IReadOnlyList<IGroupModifier> SplittableGroupModifiers { get; set; } = new IGroupModifier[0];
        public IReadOnlyList<ISimpleModifier> SplittableSimpleModifiers { get; set; } = new ISimpleModifier[0];

        public IReadOnlyList<IGroupModifier> GetCommonGroupModifiers() => CommonGroupModifiers;
        public IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers() => CommonSimpleModifiers;
        public IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers() => SplittableGroupModifiers;
        public IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers() => SplittableSimpleModifiers;
    }

    public class HierarchicalMenu : IHierarchicalMenu
    {
        public IReadOnlyList<IProductGroup> ProductGroups { get; set; }
        public IReadOnlyList<IProduct> Products { get; set; }
    }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; }
        public int CrmId { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public PointOfSale PointOfSale { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ITerminal MainTerminal { get; set; }
        public List<Terminal> Terminals { get; } = new List<Terminal>();
    }

    public class TerminalSettings : ITerminalSettings
    {
        public bool IsMainTerminal { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public string Name { get; set; }
    }

    public class CafeSession : ICafeSession
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }

    public class ReceiptPrinter : IReceiptPrinter
    {
    }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ITerminalsGroup TerminalsGroup { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; }
        public ISectionSchema Schema { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SectionSchema : ISectionSchema
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Version { get; set; }
        public IReadOnlyList<IMarkElement> MarkElements { get; set; }
        public IReadOnlyList<ITableElement> TableElements { get; set; }
        public IReadOnlyList<IShapeElement> RectangleElements { get; set; }
        public IReadOnlyList<IShapeElement> EllipseElements { get; set; }
    }

    public class SchemaElement : ISchemaElement
    {
        public double X { get; set; }
        public double Y { get; set; }
        public int Z { get; set; }
        public double Angle { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class ShapeElement : SchemaElement, IShapeElement
    {
        public IColor Color { get; set; }
    }

    public class MarkElement : ShapeElement, IMarkElement
    {
        public string Text { get; set; }
        public IFont Font { get; set; }
    }

    public class TableElement : SchemaElement, ITableElement
    {
        public ITable Table { get; set; }
    }

    public class Color : IColor
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    public class Font : IFont
    {
        public string FontFamily { get; set; }
        public double Size { get; set; }
        public string FontStyle { get; set; }
    }

    public class User : IUser
    {
        /// <summary>Kept out of serialized logs.</summary>
        internal string Pin;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public bool IsSessionOpen { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
    }

    /// <summary>Permissions are the codes that IOperationService.HasPermission checks.</summary>
    public class Role : IRole
    {
        public string Name { get; set; }
        public string[] Permissions { get; set; } = new string[0];
    }

    public class Credentials : ICredentials
    {
        public IUser User { get; set; }
    }
}
