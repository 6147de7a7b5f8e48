/*
 * Holds one When/Then pair for SwitchConverter, and ContentProperty makes XAML element content set
 * Then. The properties and the Get/Set methods read and write the same two fields.
 */
using System.Windows;
using System.Windows.Markup;

namespace SwitchCases
{
    [ContentProperty("Then")]
    public class SwitchCase
    {
        private object _when;
        private object _then;

        public object When
        {
            get { return _when; }
            set { _when = value; }
        }

        public object Then
        {
            get { return _then; }
            set { _then = value; }
        }

        public object GetWhen()
        {
            return _when;
        }

        public void SetWhen(object value)
        {
            _when = value;
        }


        public object GetThen()
        {
            return _then;
        }

        public void SetThen(object value)
        {
            _then = value;
        }


        public SwitchCase()
        {
        }

        /// <summary>
        /// The constructor sets both fields directly, with the same effect as setting the When and
        /// Then properties.
        /// </summary>
        public SwitchCase(object when, object then)
        {
            _then = then;
            _when = when;
        }

        public override string ToString()
        {
            // Calls ToString on both values, so a case with an unset When or Then throws
            // NullReferenceException.
            return string.Format("When={0}; Then={1}", GetWhen().ToString(), GetThen().ToString());
        }
    }
}
