// Stand-in for the warranty web service that BatteryBusiness.GetWarrantyExtendBattery asks: a small
// HTTP server on 127.0.0.1 that answers "?xml=<wiInputForm>...<product>P</product><serial>S</serial>..."
// with <wed>, the end date of the warranty of product P and serial S in $WINDOWS_MACHINE/warranty.xml.
// Start: mono WarrantyService.exe [port], then WARRANTY_SERVICE_URL=http://127.0.0.1:<port>.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace WarrantyService
{
    public class WarrantyServer
    {
        readonly TcpListener listener;

        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        public WarrantyServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The value for WARRANTY_SERVICE_URL.
        /// </summary>
        public string Url
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            WarrantyServer server = new WarrantyServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            server.Start();
            Console.WriteLine("WARRANTY_SERVICE_URL=" + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens and answers on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string requestLine = reader.ReadLine() ?? "";
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    byte[] body = Encoding.GetEncoding("ISO-8859-1").GetBytes(Answer(Uri.UnescapeDataString(requestLine)));
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// Product and serial are read from the request's XML as text.
        /// </summary>
        static string Answer(string request)
        {
            string product = Regex.Match(request, "<product>(.*?)</product>").Groups[1].Value;
            string serial = Regex.Match(request, "<serial>(.*?)</serial>").Groups[1].Value;
            string file = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_MACHINE") ?? "", "warranty.xml");
            if (File.Exists(file))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                foreach (XmlElement warranty in document.SelectNodes("/warranties/warranty"))
                {
                    if (warranty.GetAttribute("product") == product && warranty.GetAttribute("serial") == serial)
                        return "<wiOutputForm><wed>" + warranty.GetAttribute("end") + "</wed></wiOutputForm>";
                }
            }
            return "<wiOutputForm><error>no warranty for this product and serial</error></wiOutputForm>";
        }
    }
}
