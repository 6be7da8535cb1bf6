/*
 * Wraps the list of root tree nodes under a Components member.
 */
using System.Collections.Generic;

namespace RestService.Data
{
    public class ComponentsHierarchical_v2
    {
        public List<ComponentsHierarchical> Components { get; set; }
    }
}
