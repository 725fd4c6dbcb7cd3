using System.Windows.Forms;

namespace iPhoneVideoFixerSetup;

// The Windows Forms generator writes this class for .NET 6 and later only; on net48 it holds
// the part of that start-up setting that the framework has.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
