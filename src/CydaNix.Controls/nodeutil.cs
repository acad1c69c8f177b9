using System.IO;
using System.Net;
using System.Windows.Forms;

namespace CydaNix.Controls
{
    static class nodeutil
    {
        public static bool Ping(string host, string port)
        {
            bool alive = false;

            try
            {
                WebRequest http = WebRequest.Create("http://" + host + ":" + port + "/api/system/ping");
                http.Timeout = 3000;
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        alive = true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return alive;
        }

        public static bool Shutdown(string host, string port)
        {
            bool shutdown = false;

            try
            {
                WebRequest http = WebRequest.Create("http://" + host + ":" + port + "/api/system/shutdown");
                http.Timeout = 3000;
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        shutdown = true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return shutdown;
        }
    }
}
