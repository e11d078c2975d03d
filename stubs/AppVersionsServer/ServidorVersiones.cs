// Sustituto del servicio web de versiones (https://appversions.example/version/), que no se puede usar aquí.
// Servidor HTTP (HttpListener) en localhost que sirve una carpeta con esta estructura:
//   <carpeta>/<app_id>/<version_number>/version.json   JSON de la versión (version_number, min_database_version,
//                                                      app_id, version_code, version_details, file_name)
//   <carpeta>/<app_id>/<version_number>/<file_name>    archivo de la versión
// GET /version/<AppID> responde el version.json de la versión más alta de la aplicación y
// GET /version//download/<app_id>/<version_number>/<file_name> responde los bytes del archivo; 404 si no existen.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AppVersionsServer
{
    public class ServidorVersiones
    {
        private readonly HttpListener escuchador = new HttpListener();
        private readonly string carpeta;

        public ServidorVersiones(int puerto, string carpeta)
        {
            this.carpeta = carpeta;
            URL = "http://localhost:" + puerto + "/version/";
            escuchador.Prefixes.Add("http://localhost:" + puerto + "/");
        }

        // Valor para la variable de entorno APPVERSIONS_URL
        public string URL { get; }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Uso: AppVersionsServer <puerto> <carpeta>");
                Environment.Exit(1);
            }
            ServidorVersiones servidor = new ServidorVersiones(int.Parse(args[0]), args[1]);
            servidor.Iniciar();
            Console.WriteLine("Sirviendo " + args[1] + " en " + servidor.URL + " (Ctrl+C para terminar)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            escuchador.Start();
            Task.Run(async () =>
            {
                while (escuchador.IsListening)
                {
                    HttpListenerContext contexto;
                    try
                    {
                        contexto = await escuchador.GetContextAsync();
                    }
                    catch
                    {
                        break;
                    }
                    Responder(contexto);
                }
            });
        }

        public void Detener()
        {
            escuchador.Close();
        }

        private void Responder(HttpListenerContext contexto)
        {
            using (HttpListenerResponse respuesta = contexto.Response)
            {
                // Las barras vacías (la descarga llega con // tras la base) no cuentan
                string[] partes = Uri.UnescapeDataString(contexto.Request.Url.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string archivo = null;
                if (partes.Length == 2 && partes[0] == "version")
                    archivo = UltimaVersion(partes[1]);
                else if (partes.Length == 5 && partes[0] == "version" && partes[1] == "download")
                    archivo = Path.Combine(carpeta, partes[2], partes[3], partes[4]);

                if (archivo == null || !File.Exists(archivo))
                {
                    respuesta.StatusCode = 404;
                    return;
                }

                byte[] contenido = File.ReadAllBytes(archivo);
                respuesta.ContentType = archivo.EndsWith(".json") ? "application/json" : "application/octet-stream";
                respuesta.ContentLength64 = contenido.Length;
                respuesta.OutputStream.Write(contenido, 0, contenido.Length);
            }
        }

        // version.json de la carpeta de versión con el número más alto, o null si la aplicación no tiene ninguna
        private string UltimaVersion(string appId)
        {
            string carpetaAplicacion = Path.Combine(carpeta, appId);
            if (!Directory.Exists(carpetaAplicacion))
                return null;

            return Directory.GetDirectories(carpetaAplicacion)
                .Where(d => int.TryParse(Path.GetFileName(d), out _) && File.Exists(Path.Combine(d, "version.json")))
                .OrderByDescending(d => int.Parse(Path.GetFileName(d)))
                .Select(d => Path.Combine(d, "version.json"))
                .FirstOrDefault();
        }
    }
}
