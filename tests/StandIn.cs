using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using CloudServer;
using Newtonsoft.Json;
using ZenraRex.CloudAPINet.Authentication;
using ZenraRex.CloudAPINet.Data;
using ZenraRex.CloudAPINet.Services;
using ZenraRex.CloudAPINet.Services.CloudGroup;
using ZenraRex.CloudAPINet.Services.CloudGroup.Data;

// Mono's WinForms is not safe to use from several threads at once, and accounts sign in through forms.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The server stand-in, started once for all tests on the address App.config names, and
    /// sign-in without a browser.
    /// </summary>
    public static class StandIn
    {
        public static readonly Server Server = Start();
        public const string Redirect = "https://localhost/signed-in";

        public static readonly ServicesConfiguration Configuration = new ServicesConfiguration
        {
            SkyDriveEnabled = true,
            SkyDriveClientID = "tests",
            SkyDriveClientSecret = "secret",
            SkyDriveRedirectUrl = Redirect,
            BoxEnabled = true,
            BoxClientID = "tests",
            BoxClientSecret = "secret",
            BoxRedirectUrl = Redirect,
        };

        static Server Start()
        {
            Server server = new Server("http://127.0.0.1:8766/");
            server.Start();
            return server;
        }

        static string Address(string service, string live, string box)
        {
            return Server.Url + service + "/" + (service == "live" ? live : box);
        }

        /// <summary>
        /// Asks the authorize address for a code, as the browser would, and returns it.
        /// </summary>
        public static string Code(string service)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address(service, "oauth20_authorize.srf", "authorize") + "?client_id=tests&response_type=code&redirect_uri=" + Redirect);
            request.AllowAutoRedirect = false;
            using (WebResponse response = request.GetResponse())
                return response.Headers["Location"].Split('=')[1];
        }

        public static OAuth2Token Token(string service)
        {
            using (WebClient client = new WebClient())
                return JsonConvert.DeserializeObject<OAuth2Token>(client.UploadString(Address(service, "oauth20_token.srf", "token"),
                    "client_id=tests&grant_type=authorization_code&code=" + Code(service)));
        }

        /// <summary>
        /// A group holding one account, restored from a saved login.
        /// </summary>
        public static CloudGroupAPI Group(string name, CloudService service, string login)
        {
            CloudGroupAPI group = new CloudGroupAPI(Configuration);
            group.AuthString = JsonConvert.SerializeObject(new[] { new ServiceAuthentication { Name = name, Service = service, Authentication = login } });
            return group;
        }

        public static string[] Names(RemoteObject[] objects)
        {
            return objects.Select(o => o.Name).OrderBy(n => n).ToArray();
        }

        public static string TempFile(byte[] data)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>
        /// Answers each dialog once, as the user would, while the test waits in ShowDialog.
        /// </summary>
        public static IDisposable Answer(Action<Form> answer)
        {
            HashSet<Form> answered = new HashSet<Form>();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && answered.Add(f)).ToArray())
                    answer(form);
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Tells the sign-in form its browser reached url.
        /// </summary>
        public static void Navigate(Form form, string url)
        {
            typeof(OAuth2Form).GetMethod("browser_Navigated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, new WebBrowserNavigatedEventArgs(new Uri(url)) });
        }
    }
}
