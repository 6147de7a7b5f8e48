/*
 * Extension that folds one WPF Style into another in place by copying its setters, triggers and
 * resources into the first style.
 */
using System;
using System.Windows;

namespace DorlaTor.StyleExtensions
{
    public static class StyleMerger
    {
        #region Public Methods and Operators

        /// <summary>
        /// The target type is narrowed to style2's when that is the more derived type. Style2's
        /// BasedOn chain is merged first through recursion, so base setters and triggers are added
        /// before style2's own. Resources are overwritten per key, so the last style merged wins.
        /// Because style1 is changed in place, it must not already be sealed by use, or WPF rejects
        /// the additions.
        /// </summary>
        public static void Merge(this Style style1, Style style2)
        {
            if (style1 == null)
            {
                throw new ArgumentNullException("style1");
            }

            if (style2 == null)
            {
                throw new ArgumentNullException("style2");
            }

            if (style1.TargetType.IsAssignableFrom(style2.TargetType))
            {
                style1.TargetType = style2.TargetType;
            }

            if (style2.BasedOn != null)
            {
                Merge(style1, style2.BasedOn);
            }

            foreach (SetterBase setter in style2.Setters)
            {
                style1.Setters.Add(setter);
            }

            foreach (TriggerBase trigger in style2.Triggers)
            {
                style1.Triggers.Add(trigger);
            }

            foreach (object key in style2.Resources.Keys)
            {
                style1.Resources[key] = style2.Resources[key];
            }
        }

        #endregion
    }
}
