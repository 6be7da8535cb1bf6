/*
 * A job's status text and its job id, both as strings.
 */
namespace RestService.Data
{
    public class ModelRevitJobStatusCheck
    {
        public string Status { get; set; }
        public string Job_id { get; set; }
    }
}
