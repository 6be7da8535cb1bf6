/*
 * Wraps a flat list of components under a Components member.
 */
using System.Collections.Generic;

namespace RestService.Data
{
    public class Components_v2
    {
        public List<Component> Components { get; set; }
    }
}
