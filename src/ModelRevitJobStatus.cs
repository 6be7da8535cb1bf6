/*
 * A job's status text, with its components keyed by id string.
 */
using System.Collections.Generic;

namespace RestService.Data
{
    public class ModelRevitJobStatus
    {
        public string Status { get; set; }
        public Dictionary<string, Component> Components { get; set; }
    }
}
