/*
 * An empty sealed attribute type that only tags code.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : Attribute
    {

    }
}
