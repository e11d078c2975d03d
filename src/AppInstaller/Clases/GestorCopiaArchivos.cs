using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AppInstaller.Clases
{
    /// <summary>
    /// Copia los archivos de la versión a la carpeta de destino guardando los que sustituye,
    /// para poder dejarlo todo como estaba si una copia falla.
    /// </summary>
    public class GestorCopiaArchivos
    {
        private readonly string carpetaOrigen;
        private readonly string carpetaDestino;
        // Copias de seguridad de los archivos sustituidos
        private readonly string carpetaCopiaSeguridad = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Archivos copiados hasta ahora, en orden
        private readonly List<string> archivosCopiados = new List<string>();

        public GestorCopiaArchivos(string carpetaOrigen, string carpetaDestino)
        {
            this.carpetaOrigen = carpetaOrigen;
            this.carpetaDestino = carpetaDestino;
        }

        /// <summary>
        /// Copia origen\nombre sobre destino\nombre guardando el archivo que sustituye; false si la copia falla.
        /// </summary>
        public Task<bool> CopiarArchivo(string nombreArchivo)
        {
            return Task.Run(() =>
            {
                try
                {
                    string archivoDestino = Path.Combine(carpetaDestino, nombreArchivo);
                    // Sólo se guarda la versión anterior la primera vez que se copia el archivo
                    if (!archivosCopiados.Contains(nombreArchivo))
                    {
                        if (File.Exists(archivoDestino))
                        {
                            Directory.CreateDirectory(carpetaCopiaSeguridad);
                            File.Copy(archivoDestino, Path.Combine(carpetaCopiaSeguridad, nombreArchivo), true);
                        }
                        archivosCopiados.Add(nombreArchivo);
                    }

                    File.Copy(Path.Combine(carpetaOrigen, nombreArchivo), archivoDestino, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Deshace las copias realizadas: vuelven las versiones anteriores y se eliminan los archivos que no tenían.
        /// Devuelve un mensaje por cada archivo que no se ha podido restaurar.
        /// </summary>
        public Task<List<string>> RestaurarArchivos()
        {
            return Task.Run(() =>
            {
                List<string> errores = new List<string>();
                foreach (string nombreArchivo in archivosCopiados)
                {
                    string archivoDestino = Path.Combine(carpetaDestino, nombreArchivo);
                    string copiaSeguridad = Path.Combine(carpetaCopiaSeguridad, nombreArchivo);
                    try
                    {
                        if (File.Exists(copiaSeguridad))
                            File.Copy(copiaSeguridad, archivoDestino, true);
                        else
                            File.Delete(archivoDestino);
                    }
                    catch (Exception e)
                    {
                        errores.Add("No se ha podido restaurar el archivo " + nombreArchivo + ": " + e.Message);
                    }
                }
                return errores;
            });
        }
    }
}
