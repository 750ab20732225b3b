// Stand-in for ReactiveUI.Fody's [Reactive] attribute (ReactiveUI.Fody is not served), compile
// only: without the Fody weaver the marked auto-properties raise no change notifications.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
