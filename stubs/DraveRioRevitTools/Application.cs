// Stand-in for the add-in's DraveRioRevitTools assembly: RestCall reads its version and the
// Revit version below. The field is set where it is declared, since RestCall reads it from a
// copy of the assembly that it loads from the file's bytes.
namespace DraveRio.RevitTools
{
    public class Application
    {
        public static string m_RevitVersion = "2022";
    }
}
