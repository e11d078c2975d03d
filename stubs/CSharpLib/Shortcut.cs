// Sustituto del paquete CSharpLib, que NuGet no sirve: sólo la clase y el método que usa el instalador
// (acción CreateShortcut). Escribe un acceso directo de Windows (.lnk) real en el formato binario
// Shell Link [MS-SHLLINK]: cabecera, LinkInfo con la ruta local del destino y StringData.
using System;
using System.IO;
using System.Text;

namespace CSharpLib
{
    public class Shortcut
    {
        // LinkFlags
        private const uint HasLinkInfo = 0x02;
        private const uint HasName = 0x04;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint IsUnicode = 0x80;

        /// <summary>
        /// Crea en rutaAccesoDirecto un acceso directo a archivoDestino. descripcion, argumentos y teclaRapida
        /// (HotKeyFlags: tecla virtual en el byte bajo, modificadores en el alto) son opcionales.
        /// </summary>
        public void CreateShortcutToFile(string archivoDestino, string rutaAccesoDirecto, string descripcion, string argumentos, ushort? teclaRapida, string carpetaTrabajo)
        {
            uint banderas = HasLinkInfo | IsUnicode;
            if (!string.IsNullOrEmpty(descripcion)) banderas |= HasName;
            if (!string.IsNullOrEmpty(carpetaTrabajo)) banderas |= HasWorkingDir;
            if (!string.IsNullOrEmpty(argumentos)) banderas |= HasArguments;

            FileInfo infoDestino = new FileInfo(archivoDestino);

            using (BinaryWriter escritor = new BinaryWriter(File.Create(rutaAccesoDirecto)))
            {
                // ShellLinkHeader (76 bytes)
                escritor.Write(0x4C);
                escritor.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                escritor.Write(banderas);
                escritor.Write(infoDestino.Exists ? (uint)infoDestino.Attributes : 0u);
                escritor.Write(infoDestino.Exists ? infoDestino.CreationTimeUtc.ToFileTimeUtc() : 0L);
                escritor.Write(infoDestino.Exists ? infoDestino.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
                escritor.Write(infoDestino.Exists ? infoDestino.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
                escritor.Write(infoDestino.Exists ? (uint)infoDestino.Length : 0u);
                escritor.Write(0);                    // IconIndex
                escritor.Write(1u);                   // ShowCommand: SW_SHOWNORMAL
                escritor.Write(teclaRapida ?? (ushort)0); // HotKey
                escritor.Write((ushort)0);            // Reserved1
                escritor.Write(0u);                   // Reserved2
                escritor.Write(0u);                   // Reserved3

                // LinkInfo: VolumeID (unidad fija, sin etiqueta) y LocalBasePath
                byte[] rutaLocal = Encoding.Default.GetBytes(archivoDestino + "\0");
                const uint tamanoCabecera = 0x1C;
                const uint tamanoVolumen = 0x11;
                uint desplazamientoRuta = tamanoCabecera + tamanoVolumen;
                uint desplazamientoSufijo = desplazamientoRuta + (uint)rutaLocal.Length;
                escritor.Write(desplazamientoSufijo + 1);    // LinkInfoSize
                escritor.Write(tamanoCabecera);              // LinkInfoHeaderSize
                escritor.Write(1u);                          // LinkInfoFlags: VolumeIDAndLocalBasePath
                escritor.Write(tamanoCabecera);              // VolumeIDOffset
                escritor.Write(desplazamientoRuta);          // LocalBasePathOffset
                escritor.Write(0u);                          // CommonNetworkRelativeLinkOffset
                escritor.Write(desplazamientoSufijo);        // CommonPathSuffixOffset
                escritor.Write(tamanoVolumen);               // VolumeIDSize
                escritor.Write(3u);                          // DriveType: DRIVE_FIXED
                escritor.Write(0u);                          // DriveSerialNumber
                escritor.Write(0x10u);                       // VolumeLabelOffset
                escritor.Write((byte)0);                     // VolumeLabel vacía
                escritor.Write(rutaLocal);
                escritor.Write((byte)0);                     // CommonPathSuffix vacío

                // StringData, en el orden del formato
                EscribirCadena(escritor, descripcion);
                EscribirCadena(escritor, carpetaTrabajo);
                EscribirCadena(escritor, argumentos);

                // TerminalBlock
                escritor.Write(0u);
            }
        }

        // Cadena Unicode precedida por su número de caracteres; no se escribe si está vacía
        private static void EscribirCadena(BinaryWriter escritor, string valor)
        {
            if (string.IsNullOrEmpty(valor))
                return;
            escritor.Write((ushort)valor.Length);
            escritor.Write(Encoding.Unicode.GetBytes(valor));
        }
    }
}
