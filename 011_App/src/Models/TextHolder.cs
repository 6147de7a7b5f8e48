/*
 * Holds one mutable string that is read and replaced through a getter and a setter.
 */
namespace Models
{
	public class TextHolder
	{
		private string _text;

		public string GetText()
		{
			return _text;
		}

		public void SetText(string value)
		{
			_text = value;
		}
	}
}
