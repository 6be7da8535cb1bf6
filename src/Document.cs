/*
 * A document's fields as strings: its title, template type, owning project id, header, and left
 * and right footers.
 */
namespace RestService.Data
{
    public class Document
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Template_type { get; set; }
        public string Project_id { get; set; }
        public string Header { get; set; }
        public string Footer_left { get; set; }
        public string Footer_right { get; set; }
    }
}
