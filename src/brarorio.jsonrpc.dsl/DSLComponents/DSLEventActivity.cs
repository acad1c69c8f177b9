/*
 * Saves an event activity to an XML file with XmlSerializer and reads one back; the static
 * DeSerialize returns a new instance instead of filling an existing one.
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
    public class DSLEventActivity : DSLBaseActivity
    {
        public void Serialize(string filename)
        {
            XmlSerializer ser = new XmlSerializer(typeof(DSLEventActivity));
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                ser.Serialize(fs, this);
            }
        }
        public static DSLEventActivity DeSerialize(string filename)
        {
            DSLEventActivity bp = null;
            XmlSerializer ser = new XmlSerializer(typeof(DSLEventActivity));
            // FileMode.Open throws when the file does not exist, so a missing path surfaces as an
            // exception rather than a null result.
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                bp = (DSLEventActivity)ser.Deserialize(fs);
            }
            return bp;
        }
    }
}
