using System;
using System.IO;

namespace Presentation.Infra.Context
{
    public static class Context
    {
        /// <summary>
        /// The application's data folder; it always ends with a directory separator.
        /// </summary>
        public static string AppDataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelvaRo") + Path.DirectorySeparatorChar;

        /// <summary>
        /// The folder the NF-e component's support files are unpacked to.
        /// </summary>
        public static string CaminhoArquivosNFe => AppDataFolder + "NFe";

        public static string CurrentVersion => typeof(Context).Assembly.GetName().Version.ToString();
    }
}
