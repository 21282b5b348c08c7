/*
 * Receives every IScan export through MEF ImportMany when HostingMEF.SatisfyImports composes it.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace IxviTra.Adapter.Scan.Interface
{

    public class ServicesContainer
    {

        [ImportMany(typeof(IScan))]
        public IEnumerable<IScan> Scanners { get; set; }
    }

}
