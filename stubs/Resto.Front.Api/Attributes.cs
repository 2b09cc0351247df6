// Stand-in for the host program's SDK: attributes of a plug-in, written from the plug-in's calls.
using System;

namespace Resto.Front.Api.Attributes
{
    /// <summary>Names the licence module of the plug-in; metadata only, nothing checks it here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    // The plug-in imports this namespace but uses nothing from it; a namespace exists only through a type.
    internal static class NamespaceAnchor
    {
    }
}
