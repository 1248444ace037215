/*
 * Marker attribute with no members, placed here on thin wrappers over framework types.
 */
using System;

namespace FENVAVEL.Concurrency
{
    public class IgnoreCodeCoverageAttribute : Attribute
    {
    }
}
