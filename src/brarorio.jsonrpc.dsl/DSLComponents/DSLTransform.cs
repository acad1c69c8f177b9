/*
 * Turns one value in the data context into another, as chosen by the activity's Direct property.
 * InternalExecute reads the From path and picks a converter. Each converter looks up the token at
 * that path through DataContext.GetJToken and builds a new JToken. The result is written back
 * under the Output path. The XML and Base64 encoders wrap their text in an envelope object of the
 * form {bodytype, body}, and the matching decoders act only on an envelope with that bodytype.
 */
using brarorio.jsonrpc.dsl.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Xml;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLTransform : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            var direct = this.Properties["Direct"].Value;
            var source = this.Properties["From"].Value;
            var target = this.Properties["Output"].Value;

            JToken result = null;
            // Direct is matched exactly and is case-sensitive. For an unlisted value no case runs,
            // so result stays null and null is what gets written to Output.
            switch (direct)
            {
                case "JSON2XML":
                    result = Json2XML(source);
                    break;
                case "XML2JSON":
                    result = XML2Json(source);
                    break;
                case "ENCODEBASE64":
                    result = EncodeBase64(source);
                    break;
                case "DECODEBASE64":
                    result = DecodeBase64(source);
                    break;
                case "URLENCODE":
                    result = UrlEncode(source);
                    break;
                case "URLDECODE":
                    result = UrlDecode(source);
                    break;
                case "MD5HASH":
                    result = Md5(source);
                    break;
                case "NEWID":
                    result = NewId();
                    break;
                case "JOIN":
                    result = Join(source);
                    break;
            }
            DataContext.SetValue(target, result, typeOfContext.udt_js);
        }

        /// <summary>
        /// Joins array elements with single spaces, so ["a","b",1] becomes "a b 1". A non-array
        /// token becomes its own ToString text. A missing token returns an empty JObject, not a
        /// string.
        /// </summary>
        private JToken Join(string path)
        {
            var resultSource = string.Empty;
            JToken obj = new JObject();
            JToken source = this.DataContext.GetJToken(path);
            if (source != null)
            {
                if (source is JArray)
                {
                    for (int i = 0; i < (source as JArray).Count; i++)
                        resultSource += (i == 0 ? "" : " ") + (source as JArray)[i];
                    obj = new JValue(resultSource);
                }
                else
                    obj = new JValue(source.ToString());
            }
            return obj;
        }

        private JObject Json2XML(string path)
        {
            JObject result = new JObject();
            JObject xmlSource = new JObject();
            dynamic resultData = result;
            resultData.bodytype = "xml";
            JToken token = this.DataContext.GetJToken(path);
            if (token != null)
            {
                // Takes the last path segment as the XML tag name. For the path "data.items[2]"
                // the segment is "items[2]", and the bracket check below cuts it down to "items".
                string tagName = token.Path.Substring(token.Path.LastIndexOf('.') + 1);
                if (tagName.IndexOf('[') > 0)
                {
                    // The length kept works out to LastIndexOf('['), so only the trailing index is
                    // removed.
                    tagName = tagName.Substring(0, tagName.Length - (tagName.Length - tagName.LastIndexOf('[')));
                }
                xmlSource[tagName] = token.DeepClone();
                XmlDocument doc = null;
                // When the token has at most one child, the single property of xmlSource can serve
                // as the document element. Otherwise several elements would sit at the top level,
                // so they are wrapped in an explicit "root" element.
                if (token.First == token.Last)
                {
                    doc = JsonConvert.DeserializeXmlNode(xmlSource.ToString());
                }
                else
                    doc = JsonConvert.DeserializeXmlNode(xmlSource.ToString(), "root");
                resultData.body = doc.OuterXml;
            }
            else
            {
                // A missing token still yields an xml envelope, holding an empty root element.
                resultData.body = "<root/>";
            }
            return result;
        }

        private JObject XML2Json(string path)
        {
            dynamic json = this.DataContext.GetJToken(path);
            var resultBody = "{}";
            // Only an envelope marked "xml" is converted. Anything else gives an empty JSON
            // object.
            if (json.bodytype == "xml")
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(json.body.ToString());
                resultBody = JsonConvert.SerializeXmlNode(document);
            }
            return JObject.Parse(resultBody);
        }

        private JToken EncodeBase64(string path)
        {
            JObject result = new JObject();
            dynamic resultData = result;
            resultData.bodytype = "base64";
            JToken token = this.DataContext.GetJToken(path);
            // For objects and arrays, ToString gives their JSON text, so the whole structure is
            // encoded, not just one value. The text is turned into UTF-8 bytes before Base64.
            resultData.body = this.EncodeTo64(token.ToString());
            return result;
        }

        private JToken DecodeBase64(string path)
        {
            dynamic json = this.DataContext.GetJToken(path);
            var resultBody = string.Empty;
            // A token that is not a base64 envelope decodes to an empty string.
            if (json.bodytype == "base64")
            {
                resultBody = this.DecodeFrom64(json.body.ToString());
            }
            return new JValue(resultBody);
        }

        private JToken UrlEncode(string path)
        {
            dynamic token = this.DataContext.GetJToken(path);
            // WebUtility.UrlEncode turns spaces into '+', so "a b&c" becomes "a+b%26c".
            string resultString = System.Net.WebUtility.UrlEncode(token.ToString());
            return new JValue(resultString);
        }

        private JToken UrlDecode(string path)
        {
            dynamic token = this.DataContext.GetJToken(path);
            string resultString = System.Net.WebUtility.UrlDecode(token.ToString());
            return new JValue(resultString);
        }

        private JToken Md5(string path)
        {
            dynamic token = this.DataContext.GetJToken(path);
            // GetHash returns Base64 rather than hex, so the 16-byte digest gives a 24-character
            // string ending in "==".
            string resultString = this.GetHash(token.ToString());
            return new JValue(resultString);
        }

        private JToken NewId()
        {
            // The "D" format gives 36 characters: 32 hex digits split by hyphens.
            string guid = Guid.NewGuid().ToString("D");
            return new JValue(guid);
        }
        private string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        private string DecodeFrom64(string encodedData)
        {
            // Convert.FromBase64String throws FormatException when the body is not valid Base64.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// Считает MD5 сумму от входной строки
        /// </summary>
        public string GetHash(string input)
        {

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return Convert.ToBase64String(bytes);
        }
    }
}
