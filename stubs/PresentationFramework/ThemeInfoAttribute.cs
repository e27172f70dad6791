// Stand-in for WPF's PresentationFramework, which mono lacks: only ThemeInfoAttribute, which the
// IDE SDK's assemblies carry, so that reading their attributes (as MPF does for its messages)
// does not fail to load WPF.
using System;

namespace System.Windows
{
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
        }
    }
}
