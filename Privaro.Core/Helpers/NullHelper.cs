/*
 * Returns the argument unchanged, throwing ArgumentNullException when it is null; the attribute
 * marks it checked.
 */
using System;
using Privaro.Core.Attributes;

namespace Privaro.Core.Helpers
{
    public static class NullHelper
    {
        public static T CheckNull<T>([ValidatedNotNull] T parameter)
        {
            if (parameter == null) { throw new ArgumentNullException(nameof(parameter)); }

            return parameter;
        }
    }
}
