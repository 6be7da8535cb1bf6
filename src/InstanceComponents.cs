/*
 * Pairs a Revit model's unique id with the components posted for it.
 */
using System.Collections.Generic;

namespace RestService.Data
{
    public class InstanceComponents
    {
        public string RevitUniqueId { get; set; }
        public List<Component> Components { get; set; }
    }
}
