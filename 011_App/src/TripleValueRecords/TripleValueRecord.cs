/*
 * Stores three string values behind separate getter and setter methods, with no validation or
 * shared logic between them. All three fields begin null, any string including null is accepted,
 * and a set replaces the previous value with nothing kept from before.
 */
namespace TripleValueRecords
{
    /// <summary>
    /// Provides access to the TripleValueRecord class.
    /// </summary>
    public class TripleValueRecord
    {

        private string firstValue;

        private string secondValue;

        private string thirdValue;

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
        public string GetThirdValue()
        {

            return this.thirdValue;
        }
        public void SetThirdValue(string value)
        {

            this.thirdValue = value;
        }
    }
}
