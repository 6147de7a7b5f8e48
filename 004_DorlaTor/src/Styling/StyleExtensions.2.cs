/*
 * Merges one WPF Style into another by adding its setters, triggers and resources, including those
 * from its BasedOn chain.
 */
using System;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Styling
{
    public static class StyleExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MergeFrom(this Style style1, Style style2)
        {
            if (style1 == null)
            {
                throw new ArgumentNullException("style1");
            }

            if (style2 == null)
            {
                throw new ArgumentNullException("style2");
            }

            // The target type is narrowed only when style2 targets the same type or a subtype.
            // Otherwise style1 keeps its own target type.
            if (style1.TargetType.IsAssignableFrom(style2.TargetType))
            {
                style1.TargetType = style2.TargetType;
            }

            // see if we have another BasedOn element to merge with
            if (style2.BasedOn != null)
            {
                // The BasedOn chain is merged first, so base setters and triggers are added before
                // the derived style's ones. Derived resources then overwrite base values that have
                // the same key.
                style1.MergeFrom(style2.BasedOn);
            }

            // copy setters
            foreach (SetterBase sb in style2.Setters)
            {
                style1.Setters.Add(sb);
            }

            // copy triggers
            foreach (TriggerBase tb in style2.Triggers)
            {
                style1.Triggers.Add(tb);
            }

            // copy resources
            foreach (object key in style2.Resources.Keys)
            {
                style1.Resources[key] = style2.Resources[key];
            }
        }

    }
}
