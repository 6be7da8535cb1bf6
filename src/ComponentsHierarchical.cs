/*
 * A component tree node whose Children hold nodes of the same type, to any depth.
 */
using System.Collections.Generic;

namespace RestService.Data
{
    public class ComponentsHierarchical
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Structure { get; set; }
        public List<ComponentsHierarchical> Children { get; set; }
    }
}
