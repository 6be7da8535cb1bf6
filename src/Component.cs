/*
 * One component as string properties exchanged with the service. The tests read back Id, Name,
 * Structure and Description, and Json_array carries JSON array text.
 */
namespace RestService.Data
{
    public class Component
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Structure { get; set; }
        public string Classificationcode { get; set; }
        public string Discipline_id { get; set; }
        public string Measure_id { get; set; }
        public string Active { get; set; }
        public string Description { get; set; }
        public string Project_id { get; set; }
        public string Json_array { get; set; }
    }
}
