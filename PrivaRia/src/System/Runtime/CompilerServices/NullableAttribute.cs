/*
 * Internal attribute holding nullability flags as a byte array; it allows one use per target and
 * is not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Event |
    AttributeTargets.Field |
    AttributeTargets.GenericParameter |
    AttributeTargets.Parameter |
    AttributeTargets.Property |
    AttributeTargets.ReturnValue,
    AllowMultiple = false,
    Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte _)
        {
            // A single flag is wrapped in a one-element array.
            NullableFlags = new byte[] { _ };
        }

        public NullableAttribute(byte[] _)
        {
            // The array is stored by reference, not copied.
            NullableFlags = _;
        }
    }
}
