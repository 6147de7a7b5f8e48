/*
 * Lets a view model close a WPF window by binding a nullable bool to the attached DialogResult
 * property; when the bound value changes, the callback copies it to Window.DialogResult.
 */
using System.Windows;

namespace DorlaTor.Helpers
{
    public class DialogCloser
    {
        #region Constants and Fields

        public static readonly DependencyProperty DialogResultProperty;

        #endregion

        #region Constructors and Destructors

        static DialogCloser()
        {
            // Registered as an attached property of type bool? so it can be set on any element,
            // but the change callback acts only on a Window.
            DialogResultProperty = DependencyProperty.RegisterAttached(
                "DialogResult", 
                typeof(bool?), 
                typeof(DialogCloser), 
                new PropertyMetadata(new PropertyChangedCallback(OnDialogResultChanged)));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs only when the value actually changes, so setting the same value twice closes
        /// nothing a second time. A null new value becomes a null DialogResult through the 'as
        /// bool?' conversion. On any target that is not a Window, the change is ignored.
        /// </summary>
        private static void OnDialogResultChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            if (target is Window window)
            {
                window.DialogResult = e.NewValue as bool?;
            }
        }

        #endregion

        #region Public Methods and Operators

        public static void SetDialogResult(Window target, bool? value)
        {
            target.SetValue(DialogResultProperty, value);
        }

        #endregion
    }
}
