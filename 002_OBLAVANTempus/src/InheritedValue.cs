/*
 * Holds a value that falls back to its parent's value when no override is set, unless DoNotInherit
 * forces the override, even a null one, to be used. Lookup recurses through each parent's own
 * InheritedValue, so a chain resolves to the nearest non-null override.
 */
using System;

namespace OBLAVAN.Tempus
{
    public class InheritedValue<T>
        where T : class
    {
        public T OverrideValue { get; set; }

        public IInheritable<T> Parent { get; }

        public bool IsRoot => Parent == null;

        public bool DoNotInherit { get; set; }

        public InheritedValue(IInheritable<T> parent, T overrideValue) : this(parent)
        {
            OverrideValue = overrideValue;
        }

        public InheritedValue(IInheritable<T> parent)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            OverrideValue = default;
            Parent = parent;
        }

        public InheritedValue(T overrideValue)
        {
            OverrideValue = overrideValue;
        }

        public InheritedValue()
        {
        }

        public T Value
        {
            // Example: with no override and a parent whose override is "A", this returns "A". With
            // DoNotInherit set it returns null instead. With no parent and no override it also
            // returns null.
            get => DoNotInherit ? OverrideValue : (OverrideValue ?? Parent?.Value?.Value);
            set => OverrideValue = value;
        }

        public bool IsInherited => !DoNotInherit && OverrideValue == null;

        /// <summary>
        /// Converting a null InheritedValue throws, because the operator reads o.Value without a
        /// check.
        /// </summary>
        public static implicit operator T(InheritedValue<T> o) => o.Value;
    }
}
