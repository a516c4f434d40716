using System;
using System.Xml.Linq;

namespace SelroTia.Apps
{
    public class FileDetail
    {
        /// Заголовок, выделяющий в браузере содержимое web-страницы как вложение, предлагаемое пользователю web-браузера к загрузке.
        public string ContentDisposition { get; set; }

        public string ContentType { get; set; }

        public long ContentLength { get; set; }

        public byte[] Content { get; set; }


        public FileDetail()
        {

        }

        public FileDetail(string xml)
            : this()
        {
            // Any failure is swallowed, such as invalid XML or a missing content element
            // (FromBase64String rejects null); content is read first, so the other properties then
            // stay unset.
            try
            {
                var x = XElement.Parse(xml);
                this.Content = Convert.FromBase64String(x.Element("content")?.Value);
                this.ContentType = x.Element("contentType")?.Value;
                var len = x.Element("contentLength")?.Value;
                // A missing or empty contentLength leaves ContentLength at 0.
                if (!string.IsNullOrEmpty(len))
                {
                    this.ContentLength = Convert.ToInt64(len);
                }

                this.ContentDisposition = x.Element("contentDisposition")?.Value;
            }
            catch
            {
                // ignore
            }
        }
        /// <param name="withContent"> Если false, то контент возвращается пустой строкой</param>
        public string GetXml(bool withContent = true)
        {
            // With withContent false the content element is empty, which the constructor decodes
            // to a zero-length array.
            return new XElement("file",
                new XElement("content", withContent ? Convert.ToBase64String(this.Content) : string.Empty),
                new XElement("contentType", this.ContentType),
                new XElement("contentLength", this.ContentLength),
                new XElement("contentDisposition", this.ContentDisposition)).ToString();
        }

    }

}
