/*
 * Internal attribute carrying one nullability flag byte for a class, delegate, interface, method
 * or struct.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Delegate |
    AttributeTargets.Interface |
    AttributeTargets.Method |
    AttributeTargets.Struct,
    AllowMultiple = false,
    Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        public NullableContextAttribute(byte _)
        {
            Flag = _;
        }
    }
}
