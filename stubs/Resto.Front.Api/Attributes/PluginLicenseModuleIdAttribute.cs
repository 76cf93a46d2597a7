// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the plugin's licence module.
namespace Resto.Front.Api.Attributes
{
    using System;

    /// <summary>
    /// The licence module of the plugin class. The POS checks that licence itself before it creates
    /// the class; the host stand-in makes no such check.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}
