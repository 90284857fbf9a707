/*
 * Builds an empty report, has DashboardProbe fill in its dashboards, and writes the whole
 * ReportAnalysis as XML to standard output.
 */
using System;
using System.Xml.Serialization;
using Brironix.ERPAnalyser.Probe;
using Brironix.ERPAnalyser.Schema;

namespace Brironix.ERPAnalyser
{
    public static class Program
    {
        public static void Main()
        {
            var reportAnalysis = new ReportAnalysis();
            new DashboardProbe().Run(reportAnalysis);
            // The serializer writes the full object tree, so a test can find elements such as
            // DefinitionID in the printed output.
            new XmlSerializer(typeof(ReportAnalysis)).Serialize(Console.Out, reportAnalysis);
        }
    }
}
