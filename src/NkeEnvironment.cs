/*
 * Builds the NKE folder paths under InfluxEnvironment.DataDirectory and creates any that are
 * missing on demand.
 */
using System.IO;
using FendaVia.Em2s;

namespace FendaVia.Influx.Sirenes
{
    public static class NkeEnvironment
    {
        #region Private constants

        private const string DataFolder = "NKE";
        private const string Emails = "Emails";
        private const string ProcessFolder = "Process";

        #endregion

        #region Public properties

        /// <summary>
        /// Recomputed on every read, so it follows any change to InfluxEnvironment.DataDirectory,
        /// and so do the two folders below it.
        /// </summary>
        public static string DataDirectory => Path.Combine(InfluxEnvironment.DataDirectory, DataFolder);

        /// <summary>
        /// Répertoire de pièce jointes emails NKE
        /// </summary>
        public static string AttachementsDirectory => Path.Combine(DataDirectory, Emails);

        /// <summary>
        /// Répertoire temporaire de dépot des fichiers à traiter
        /// </summary>
        public static string ProcessDirectory => Path.Combine(DataDirectory, ProcessFolder);

        #endregion

        #region Public methods

        /// <summary>
        /// Each folder is created only when it is missing, so repeated calls change nothing; the
        /// root, Emails and Process folders are checked every time.
        /// </summary>
        public static void CheckEnvironement()
        {
            if (!Directory.Exists(DataDirectory))
                Directory.CreateDirectory(DataDirectory);
            if (!Directory.Exists(AttachementsDirectory))
                Directory.CreateDirectory(AttachementsDirectory);
            if (!Directory.Exists(ProcessDirectory))
                Directory.CreateDirectory(ProcessDirectory);
        }

        #endregion
    }
}
