using Microsoft.Win32;
using System;
using System.IO;

namespace AppInstaller.Clases
{
    /// <summary>
    /// Entrada de desinstalación de la aplicación en el registro de Windows.
    /// Los métodos devuelven "" si todo ha ido bien o el mensaje de error.
    /// </summary>
    public static class Registro
    {
        private const string ClaveDesinstalacion = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// El desinstalador arranca el instalador copiado con los argumentos que lee ComprobacionEstado.RealizarComprobaciones;
        /// MOVEINSTALLER hace que se ejecute desde una copia temporal para poder eliminar la carpeta.
        /// </summary>
        public static string CreateUninstaller(string nombre, string version, string appId, string rutaInstalador)
        {
            try
            {
                string carpetaInstalacion = Path.GetDirectoryName(rutaInstalador);
                using (RegistryKey clave = Registry.LocalMachine.CreateSubKey(ClaveDesinstalacion + appId))
                {
                    clave.SetValue("DisplayName", nombre);
                    clave.SetValue("DisplayVersion", version);
                    clave.SetValue("InstallLocation", carpetaInstalacion);
                    clave.SetValue("DisplayIcon", rutaInstalador);
                    clave.SetValue("UninstallString", "\"" + rutaInstalador + "\" REMOVE \"" + carpetaInstalacion + "\\appinfo.xml\" MOVEINSTALLER");
                }
                return "";
            }
            catch (Exception e)
            {
                return "Error al crear el desinstalador: " + e.Message;
            }
        }

        public static string RemoveUninstaller(string appId)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ClaveDesinstalacion + appId, false);
                return "";
            }
            catch (Exception e)
            {
                return "Error al eliminar el desinstalador: " + e.Message;
            }
        }
    }
}
