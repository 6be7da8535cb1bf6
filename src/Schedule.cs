/*
 * A schedule's name, Revit id, Revit unique id, project id and Json_array text.
 */
namespace RestService.Data
{
    public class Schedule
    {
        public string Name { get; set; }
        public string Revit_id { get; set; }
        public string RevitUniqueId { get; set; }
        public string Project_id { get; set; }
        public string Json_array { get; set; }
    }
}
