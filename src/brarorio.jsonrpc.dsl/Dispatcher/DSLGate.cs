/*
 * Runs a fixed pipeline of authorization, then permission, then endpoint routing against a request
 * context. Before the first step, it stamps the gate's id and DisplayName into the environment as
 * iss and aud. The gate and its settings can be written to and read from an XML file.
 */
namespace brarorio.jsonrpc.dsl.Dispatcher
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Xml.Serialization;
    using brarorio.jsonrpc.dsl.Core;
    using brarorio.jsonrpc.dsl.DSLComponents;

    /// <summary>
    /// Цель: метод шлюза, в соотвествии с названием пути вызывает конкретный обработчик
    /// Дочернее: DSLAuthorizationActivity, DSLPermissionActivity, DSLEndpointRouterActivity
    /// </summary>
    [Serializable]
    public class DSLGate : DSLBaseActivity
    {
        private DSLAuthorizationActivity authorization;
        private DSLPermissionActivity permission;
        private DSLEndpointRouterActivity router;

        public DSLGate()
        {
            authorization = new DSLAuthorizationActivity();
            permission = new DSLPermissionActivity();
            router = new DSLEndpointRouterActivity();

            // Links authorization to permission to router through items, with the router last.
            authorization.items = new DSLBaseActivity[] { permission };
            permission.items = new DSLBaseActivity[] { router };
            router.items = null;

        }

        private void InternalInit()
        {
            // Copies the gate's isAuthorization flag onto the authorization step.
            authorization.isAuthorization = isAuthorization;
        }

        protected override void InternalExecute(DSLDataContext context)
        {
            DSLBaseActivity item = authorization;
            // iss and aud are set on the shared environment before the first step runs.
            context.Environment.iss = id;
            context.Environment.aud = DisplayName;
            context.SetLogger(logger);
            // The do-while loop runs authorization at least once. It stops when a step has no
            // successor, when the context has an error, or when the next step is already marked
            // IsFinish. IsFinish is checked before that step runs.
            do
            {
                item.Measure = this.Measure;
                item.SetLogger(logger);
                item.SetInArguments(context);
                item.ProcessId = ProcessId;
                item.Execute(context);

                if (item.Next != null && item.Next.Length > 0)
                {
                    item = item.Next[0];
                }
                else
                    item = null;
            } while (item != null && !context.IsError && !item.IsFinish);
        }

        public override void Load(string path)
        {
            base.Load(path);
        }

        public void Serialize(string filename)
        {

            // XmlSerializer writes only public members, so the private steps are not stored, and
            // properties marked XmlAttribute become attributes.
            XmlSerializer ser = new XmlSerializer(typeof(DSLGate));

            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                ser.Serialize(fs, this);
            }
        }

        public static DSLGate DeSerialize(string filename)
        {
            DSLGate ret = null;
            XmlSerializer ser = new XmlSerializer(typeof(DSLGate));

            // FileMode.Open throws if the file is missing. XmlSerializer runs the parameterless
            // constructor first, so the three steps are rebuilt rather than read from the file.
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                ret = (DSLGate)ser.Deserialize(fs);
            }
            return ret;
        }

        [XmlAttribute]
        public string RoutePath { get; set; }

        [XmlAttribute]
        public string SignKey { get; set; }

        /// <summary>
        /// With DefaultValue(true), XmlSerializer leaves the attribute out of the XML when the
        /// value is true.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool isAuthorization { get; set; }

        [XmlAttribute]
        [DefaultValue(typeOfContent.Agnostic)]
        public typeOfContent TypeOfContent { get; set; }

    }
}
