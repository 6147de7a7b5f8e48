/*
 * Holds a dialog's header, title and body strings; header and body use get/set methods, while the
 * title is a property.
 */
namespace App.Model
{
    public class DialogInfo
    {
        private string _header;
        private string _title;
        private string _body;

        public string GetHeader() => _header;

        public void SetHeader(string header) => _header = header;

        public string Title
        {
            get => _title;
            set => _title = value;
        }

        public string GetBody() => _body;

        public void SetBody(string body) => _body = body;
    }
}
