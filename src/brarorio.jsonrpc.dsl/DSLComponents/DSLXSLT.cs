/*
 * Applies an XSLT stylesheet to XML held in the DSL data context. Direct selects where the
 * stylesheet comes from: "DATA" compiles the text of the Body property, "FILE" loads it from Path.
 * Both read the source XML from the token at From. Both return a JObject whose bodytype is "xml"
 * and whose body is the transformed text, and that object is stored under Output.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Linq;
using brarorio.jsonrpc.dsl.Core;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLXSLT : DSLBaseActivity
    {
        protected override void InternalExecute(DSLDataContext context)
        {
            JObject data = null;

            string direct = Properties["Direct"].Value;
            string body = Properties["Body"].Value;
            string path = Properties["Path"].Value;
            string from = Properties["From"].Value;
            string output = Properties["Output"].Value;


            // Any other Direct value matches no case and leaves data null, so null is what gets
            // stored under Output.
            switch (direct)
            {
                case ("DATA"):
                    data = TransformByBody(body, from);
                    break;
                case ("FILE"):
                    data = TransformByPath(path, from);
                    break;
            }
            DataContext.SetValue(output, data);
        }

        private JObject TransformByPath(string xslpath, string from)
        {
            JObject data = new JObject
            {
                ["bodytype"] = "xml"
            };
            var jsondata = DataContext.GetJToken(from);
            var transform = new XslCompiledTransform();
            // The token at From is expected to be an object carrying the XML text in its body
            // field.
            var xdoc = new XPathDocument(new System.IO.StringReader((string)jsondata["body"]));
            transform.Load(xslpath);
            using (System.IO.StringWriter swr = new System.IO.StringWriter())
            {
                transform.Transform(xdoc, null, swr);
                data["body"] = swr.ToString();
            }
            return data;
        }

        private JObject TransformByBody(string body, string from)
        {
            JObject data = new JObject
            {
                ["bodytype"] = "xml"
            };
            var jsondata = DataContext.GetJToken(from);
            if (jsondata==null)
            {
                throw new Exception($"Empty xml data return by path {from}!!");
            }

            var transform = new XslCompiledTransform();
            string block = "";
            // A plain value is taken as the XML text itself, while any other token must carry that
            // text in its body field.
            if (jsondata is JValue)
                block = jsondata.ToString();
            else block = jsondata["body"].ToString();
            if (string.IsNullOrEmpty(block))
            {
                throw new Exception($"Empty xml data return by path {from}!!");
            }
            var xdoc = new XPathDocument(new System.IO.StringReader(block));
            // Body holds the stylesheet markup itself, so it is read through an XmlReader rather
            // than loaded as a file path.
            transform.Load(XmlReader.Create(new System.IO.StringReader(body)));

            using (System.IO.StringWriter swr = new System.IO.StringWriter())
            {
                transform.Transform(xdoc, null, swr);
                data["body"] = swr.ToString();
            }
            return data;
        }
    }
}
