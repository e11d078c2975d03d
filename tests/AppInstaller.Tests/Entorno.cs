using AppVersionsServer;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Las pruebas comparten la variable APPVERSIONS_URL, el registro y archivos del sistema
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppInstaller.Tests
{
    /// <summary>
    /// Carpetas temporales y el sustituto del servicio de versiones, iniciado una vez en este proceso
    /// con la versión 7 de la aplicación (Properties.Resources.AppID).
    /// </summary>
    internal static class Entorno
    {
        public static readonly byte[] ArchivoVersion = new byte[40000];
        private static ServidorVersiones servidor;

        public static string CarpetaTemporal()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public static void IniciarServidor()
        {
            if (servidor != null)
                return;

            string carpeta = CarpetaTemporal();
            string carpetaVersion = Directory.CreateDirectory(Path.Combine(carpeta, Properties.Resources.AppID, "7")).FullName;
            new Random(7).NextBytes(ArchivoVersion);
            File.WriteAllBytes(Path.Combine(carpetaVersion, "version7.zip"), ArchivoVersion);
            File.WriteAllText(Path.Combine(carpetaVersion, "version.json"),
                "{\"version_number\":7,\"min_database_version\":3,\"app_id\":\"" + Properties.Resources.AppID + "\",\"version_code\":\"1.7.0\",\"version_details\":\"Correcciones\",\"file_name\":\"version7.zip\"}");

            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();

            servidor = new ServidorVersiones(puerto, carpeta);
            servidor.Iniciar();
            Environment.SetEnvironmentVariable("APPVERSIONS_URL", servidor.URL);
        }
    }
}
