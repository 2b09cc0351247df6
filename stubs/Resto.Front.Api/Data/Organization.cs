// Stand-in for the host program's SDK: restaurant, terminals, sections and tables, written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid DepartmentId { get; }
        int CrmId { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>Read through OperationArgumentExtensions.TryGetTerminalAddress; null when unknown.</summary>
        string Address { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        ITerminal MainTerminal { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface ICafeSession
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        ITerminalsGroup TerminalsGroup { get; }
        IReadOnlyList<ITable> Tables { get; }
        /// <summary>Read through OperationArgumentExtensions.TryGetSectionSchema; null when the section has none.</summary>
        ISectionSchema Schema { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        bool IsActive { get; }
    }

    /// <summary>The hall plan of a section.</summary>
    public interface ISectionSchema
    {
        int Width { get; }
        int Height { get; }
        int Version { get; }
        IReadOnlyList<IMarkElement> MarkElements { get; }
        IReadOnlyList<ITableElement> TableElements { get; }
        IReadOnlyList<IShapeElement> RectangleElements { get; }
        IReadOnlyList<IShapeElement> EllipseElements { get; }
    }

    /// <summary>Place, size and turn of an element of the plan.</summary>
    public interface ISchemaElement
    {
        double X { get; }
        double Y { get; }
        int Z { get; }
        double Angle { get; }
        double Width { get; }
        double Height { get; }
    }

    public interface IShapeElement : ISchemaElement
    {
        IColor Color { get; }
    }

    public interface IMarkElement : IShapeElement
    {
        string Text { get; }
        IFont Font { get; }
    }

    public interface ITableElement : ISchemaElement
    {
        ITable Table { get; }
    }

    public interface IColor
    {
        byte A { get; }
        byte R { get; }
        byte G { get; }
        byte B { get; }
    }

    public interface IFont
    {
        string FontFamily { get; }
        double Size { get; }
        string FontStyle { get; }
    }
}
