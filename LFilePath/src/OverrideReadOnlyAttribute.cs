/*
 * Marker attribute with no members; only its presence on a property matters.
 */
using System;

namespace LFilePath
{
    public class OverrideReadOnlyAttribute : Attribute
    {
    }
}
