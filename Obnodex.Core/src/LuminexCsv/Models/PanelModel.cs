/*
 * Pairs a panel name with its analytes; PanelPdf is private to the class.
 */
using System.Collections.Generic;

namespace Obnodex.Core.LuminexCsv.Models
{
    public class PanelModel
    {
        public string Name { get; set; }

        public IEnumerable<AnalyteModel> analytes { get; set; }

        private object PanelPdf { get; set; }
    }
}
