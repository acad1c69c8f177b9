/*
 * Saves a CRUD activity to an XML file with XmlSerializer and reads one back; the static
 * DeSerialize builds a new instance instead of filling an existing one.
 */
using brarorio.jsonrpc.dsl.Core;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Zingy.helpers;

namespace brarorio.jsonrpc.dsl.DSLComponents
{
    [Serializable]
    public class DSLCrudActivity : DSLBaseActivity
    {
        public void Serialize(string filename)
        {
            XmlSerializer ser = new XmlSerializer(typeof(DSLCrudActivity));
            // FileMode.Create truncates an existing file, so saving twice to the same path keeps
            // only the latest copy.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                ser.Serialize(fs, this);
            }
        }
        public static DSLCrudActivity DeSerialize(string filename)
        {
            DSLCrudActivity bp = null;
            XmlSerializer ser = new XmlSerializer(typeof(DSLCrudActivity));
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                bp = (DSLCrudActivity)ser.Deserialize(fs);
            }
            return bp;
        }
    }
}
