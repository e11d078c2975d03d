using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AppInstaller.Clases
{
    /// <summary>
    /// Traduce las rutas de instalación entre unidad de red, ruta UNC y carpeta local compartida.
    /// </summary>
    public static class ComprobacionRuta
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string nombreLocal, StringBuilder nombreRemoto, ref int longitud);

        /// <summary>
        /// Una ruta de una unidad de red conectada (X:\...) se devuelve en forma UNC (\\servidor\recurso\...);
        /// cualquier otra ruta se devuelve sin cambios.
        /// </summary>
        public static string GetUNCPath(string ruta)
        {
            if (ruta == null || ruta.Length < 2 || ruta[1] != ':')
                return ruta;

            StringBuilder rutaRemota = new StringBuilder(1024);
            int longitud = rutaRemota.Capacity;
            // Si la unidad no es de red WNetGetConnection devuelve un código de error
            if (WNetGetConnection(ruta.Substring(0, 2), rutaRemota, ref longitud) != 0)
                return ruta;

            return rutaRemota.ToString().TrimEnd('\\') + ruta.Substring(2);
        }

        /// <summary>
        /// Una ruta UNC de un recurso compartido de este equipo se devuelve como la carpeta local del recurso
        /// más el resto de la ruta; cualquier otra ruta devuelve null.
        /// </summary>
        public static string GetLocalPath(string rutaUNC)
        {
            if (rutaUNC == null || !rutaUNC.StartsWith(@"\\"))
                return null;

            // servidor, recurso y resto de la ruta
            string[] partes = rutaUNC.Substring(2).Split(new[] { '\\' }, 3);
            if (partes.Length < 2 || (!partes[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) && !partes[0].Equals("localhost", StringComparison.OrdinalIgnoreCase)))
                return null;

            // Cada recurso compartido es un valor multicadena con una línea Path=<carpeta local>
            using (RegistryKey claveRecursos = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
            {
                string[] datosRecurso = claveRecursos?.GetValue(partes[1]) as string[];
                string rutaLocal = datosRecurso?.FirstOrDefault(linea => linea.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))?.Substring(5);
                if (rutaLocal == null)
                    return null;

                return partes.Length > 2 && partes[2] != "" ? rutaLocal.TrimEnd('\\') + @"\" + partes[2] : rutaLocal;
            }
        }
    }
}
