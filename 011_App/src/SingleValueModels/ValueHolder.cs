namespace SingleValueModels
{
    /// <summary>
    /// Provides access to the ValueHolder class.
    /// </summary>
    public class ValueHolder
    {

        /// <summary>
        /// Null until SetValue is called; nothing is checked or copied on set.
        /// </summary>
        private string value;

        public string GetValue()
        {

            return this.value;
        }
        public void SetValue(string value)
        {

            this.value = value;
        }
    }
}
