/*
 * An adorner that dims the element it is attached to by painting a semi-transparent black
 * rectangle over its whole rendered area each time WPF renders the adorner.
 */
using DorlaTor.Core;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorlaTor.Adorners
{
    public class DimmingAdorner : Adorner
    {
        #region Constructors and Destructors

        public DimmingAdorner([NotNull] UIElement adornedElement)
            : base(adornedElement)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The rectangle starts at the adorner's origin and takes the adorned element's RenderSize,
        /// so it covers exactly the element's laid-out bounds. A new brush with 0.7 opacity is
        /// built on every render, and no outline pen is passed.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var rectangle = new Rect(this.AdornedElement.RenderSize);
            var brush = new SolidColorBrush(Colors.Black) { Opacity = 0.7 };

            drawingContext.DrawRectangle(brush, null, rectangle);
        }

        #endregion
    }
}
