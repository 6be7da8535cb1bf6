/*
 * A paragraph of a document, made of its id, title and body text.
 */
namespace RestService.Data
{
    public class Paragraph
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }
}
