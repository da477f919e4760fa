using System.Windows.Forms;

namespace PicBootloaderUploader
{
    /// <summary>
    /// .NET 6 and later generate this class; net48 has only the visual style and text rendering
    /// settings of it.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
