/*
 * Holds the keynote text as one string in Content.
 */
namespace RestService.Data
{
    public class Keynote
    {
        public string Content { get; set; }
    }
}
