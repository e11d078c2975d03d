/*
 * Holds one ERP installation's detected data and whether the user selected it, raising
 * PropertyChanged only for Seleccionada, Mensaje and the derived TieneIncidencia, so listeners
 * react to those and not to Activa, the paths, the server or the database.
 */
using System.ComponentModel;

namespace AppInstaller.Clases
{
    public class InstalacionERP : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool seleccionada = false;
        public bool Seleccionada
        {
            get
            {
                return seleccionada;
            }
            set
            {
                seleccionada = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Seleccionada"));
            }
        }
        public string Mensaje
        {
            get
            {
                return mensaje;
            }
            set
            {
                mensaje = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Mensaje"));
                // TieneIncidencia is derived from Mensaje, so both names are announced.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TieneIncidencia"));
            }
        }
        public bool TieneIncidencia
        {
            get
            {
                // Any message other than an empty string, null included, counts as an incidence.
                return Mensaje != "";
            }
        }
        public string RutaCliente { get; set; } = "";
        public string RutaInstalacion { get; set; } = "";
        public bool Activa { get; set; }
        public string Servidor { get; set; } = "";
        public string BaseDatos { get; set; } = "";
        /// <summary>
        /// Starts empty, so a new instance has no incidence.
        /// </summary>
        private string mensaje = "";
    }
}
