/*
 * An extra field by id and name, with its Revit_parameter text.
 */
namespace RestService.Data
{
    public class Extra_Fields
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Revit_parameter { get; set; }
    }
}
