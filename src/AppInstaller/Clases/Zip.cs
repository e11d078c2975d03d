using ICSharpCode.SharpZipLib.Zip;

namespace AppInstaller.Clases
{
    /// <summary>
    /// Descompresión de los archivos de versión descargados.
    /// </summary>
    public static class Zip
    {
        /// <summary>
        /// Extrae el contenido del archivo zip en la carpeta de salida, con la contraseña si no está vacía.
        /// </summary>
        public static void ExtractZipContent(string archivoZip, string password, string carpetaSalida)
        {
            FastZip descompresor = new FastZip();
            if (!string.IsNullOrEmpty(password))
                descompresor.Password = password;

            descompresor.ExtractZip(archivoZip, carpetaSalida, null);
        }
    }
}
