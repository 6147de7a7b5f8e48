/*
 * Holds two separate string values, each read and replaced through its own get and set method.
 * There is no constructor or check, so both start as null and each set overwrites the earlier
 * value.
 */
namespace PairValueModels
{
    /// <summary>
    /// Provides access to the PairValueHolder class.
    /// </summary>
    public class PairValueHolder
    {

        private string firstValue;

        private string secondValue;

        public string GetFirstValue()
        {

            return this.firstValue;
        }
        public void SetFirstValue(string value)
        {

            this.firstValue = value;
        }
        public string GetSecondValue()
        {

            return this.secondValue;
        }
        public void SetSecondValue(string value)
        {

            this.secondValue = value;
        }
    }
}
