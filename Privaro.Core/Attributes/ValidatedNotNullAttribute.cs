/*
 * Marker attribute for parameters; it carries no data or behaviour.
 */
using System;

namespace Privaro.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public sealed class ValidatedNotNullAttribute : Attribute
    { }
}
