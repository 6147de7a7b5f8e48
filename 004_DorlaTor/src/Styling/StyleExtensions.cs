#pragma warning disable

using System;
using System.Windows;

namespace Styling {
    public static class StyleExtensions {
        /// <summary>
        /// Merges style style2 into style style1
        /// 
        /// Setters in style2 overwrite those in style1
        /// Triggers in style2 are appended to those in style1
        /// Resources in style2 overwrite those in style1
        /// TargetType/DataType in style1 and style2 can differ but style2 needs be assignable to style1
        /// http://msdn.microsoft.com/en-us/library/ms748908.aspx
        /// Useful for when a default style is required in code
        /// that can still be overridden by a central style
        /// </summary>
        public static void CopyStyleInto(this Style style1, Style style2)
        {
            if (style1 == null)
            {
                throw new ArgumentNullException("style1");
            }
            if (style2 == null)
            {
                throw new ArgumentNullException("style2");
            }
            // The narrower of the two target types wins, so setters written against style2's type
            // still resolve; when style2's type is not assignable the target type is left
            // unchanged.
            if (style1.TargetType.IsAssignableFrom(style2.TargetType))
            {
                style1.TargetType = style2.TargetType;
            }
            // BasedOn is merged first so that style2's own setters, added afterwards, override the
            // ones it inherits.
            if (style2.BasedOn != null)
            {
                CopyStyleInto(style1, style2.BasedOn);
            }
            foreach (var setter in style2.Setters)
            {
                style1.Setters.Add(setter);
            }
            foreach (var trigger in style2.Triggers)
            {
                style1.Triggers.Add(trigger);
            }
            // The indexer replaces an existing key instead of throwing on a duplicate, which gives
            // style2's resources priority.
            foreach (var key in style2.Resources.Keys)
            {
                style1.Resources[key] = style2.Resources[key];
            }
        }
    }
}
