/*
 * Holds one version string, such as 2.4.1.
 */
namespace RestService.Data
{
    public class Versioninfo
    {
        public string Version { get; set; }
    }
}
