using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;

namespace AppInstaller
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The handler is attached before any window is created, so a referenced DLL that normal
        /// probing cannot find is looked up in the embedded resources instead.
        /// </summary>
        public App()
        {
            // Evento handler dell rilevamento de dll
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(this.CurrentDomain_AssemblyResolve);
        }

        // Funciones ...................................................
        #region Rilevamento dll
        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Prendiamo il nome della dll
                string dsName = args.Name.Contains(',') == true ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
                // Cambiamo il punto con il trattino basso
                dsName = dsName.Replace(".", "_");
                // Se è risorsa esci
                if (dsName.EndsWith("_resources")) return null;
                // Controlliamo se la dll è del framework...
                if (dsName.ToLower().Contains("presentationframework"))
                {
                    // Esci
                    return null;
                }
                // Se la dll è già stata caricata, restituiamo quella e non una seconda copia
                System.Reflection.Assembly caricata = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name.Replace(".", "_") == dsName);
                // Returning the loaded copy keeps a second Load(bytes) from creating duplicate
                // types that would not match the types already in use.
                if (caricata != null) return caricata;
                // Prendimi la dll dalle risorse...
                System.Resources.ResourceManager rm = new System.Resources.ResourceManager(this.GetType().Namespace + ".Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
                // La variabile object contiene i bits della dll
                byte[] bytes = (byte[])rm.GetObject(dsName);
                // Se è diverso da null...
                if (bytes != null)
                {
                    // Carica la libreria di collegamento dinamico (DLL) dal array di bytes.
                    return System.Reflection.Assembly.Load(bytes);
                }
                else return null;
            }
            catch
            {
                // Evita di entrare in un ciclo infinito
                return null;
            }
        }

        #endregion

    }
}
