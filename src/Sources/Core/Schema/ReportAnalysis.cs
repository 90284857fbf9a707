/*
 * Object tree that probes fill and that Program serializes with XmlSerializer as the report.
 * ReportAnalysis holds Custom, which holds the dashboard list. Each Dashboard records its BAQ IDs
 * and menu links.
 */
using System;
using System.Collections.Generic;

namespace Brironix.ERPAnalyser.Schema
{
    public class ReportAnalysis
    {
        /// <summary>
        /// Created up front, so a probe can append to Custom.Dashboards without checking for null.
        /// </summary>
        public Custom Custom { get; set; } = new Custom();
    }

    public class Custom
    {
        public List<Dashboard> Dashboards { get; set; } = new List<Dashboard>();
    }

    public class Dashboard
    {
        public string Company { get; set; }
        public string DefinitionID { get; set; }
        public string Description { get; set; }
        public string LastUpdatedBy { get; set; }
        /// <summary>
        /// Nullable, so a dashboard with no update time keeps null instead of a default date.
        /// </summary>
        public DateTime? LastUpdated { get; set; }
        public bool GlobalDB { get; set; }
        public bool MobileAccess { get; set; }
        public bool Updatable { get; set; }
        /// <summary>
        /// Unlike Dashboards, this list and MenuLinks start as null until a probe sets them.
        /// </summary>
        public List<string> BAQIDs { get; set; }
        public List<MenuLink> MenuLinks { get; set; }
        public bool RunTime { get; set; }
        public int NumberOfViews { get; set; }
        public int NumberOfCustomizations { get; set; }
        public bool Compatible { get; set; }
    }

    public class MenuLink
    {
        public string MenuID { get; set; }
        public string Location { get; set; }
    }
}
