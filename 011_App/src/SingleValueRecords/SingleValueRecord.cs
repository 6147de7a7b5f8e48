namespace SingleValueRecords
{
    /// <summary>
    /// Provides access to the SingleValueRecord class.
    /// </summary>
    public class SingleValueRecord
    {

        /// <summary>
        /// Null until SetValue is called; the value is stored exactly as given.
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
