/*
 * A project reduced to its id and name, both strings.
 */
namespace RestService.Data
{
    public class Project_v2
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
