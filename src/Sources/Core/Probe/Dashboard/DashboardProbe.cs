/*
 * Loads the "Dashboards" probe result as a DashboardData, attaches each dashboard's reassembled
 * chunk XML, and then turns each dashboard row into a Schema.Dashboard on the report. The order of
 * these two steps matters: the view and customization counts read Chunks, so parsing must finish
 * before the projection runs. BAQ IDs and menu links are joined in from their own lists by
 * matching key fields.
 */
using Brironix.ERPAnalyser.Schema;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Brironix.ERPAnalyser.Probe
{
    using Core;

    public class DashboardProbe : ProbeBase
    {
        public override string ProbeName
        {
            get { return "Dashboard"; }
        }

        protected override void RunInternal(ReportAnalysis reportAnalysis)
        {
            var tables = Utils.RunProbeScript<DashboardData>("Dashboards");
            // Runs before the projection because NumberOfViewsIn and NumberOfCustomizationsIn read
            // Chunks; without this step both counts would be 0.
            StoreChunkXmlOnDashboardsIn(tables);
            // BAQ rows match on Company, ProductID and DefinitionID. Menu links match on
            // DefinitionID alone, and RunTime is true when any matching link is flagged. Location
            // takes the part after the first backtick of each "~"-separated entry and joins those
            // parts in reverse order with backslashes. For example, "A`X~B`Y" gives "Y\X".
            reportAnalysis.Custom.Dashboards.AddRange(
                tables?.Dashboard?.Select(d => new Schema.Dashboard()
                {
                    Company = d.Company,
                    DefinitionID = d.DefinitionID,
                    Description = d.Description,
                    LastUpdatedBy = d.LastUpdatedBy,
                    LastUpdated = d.LastUpdated,
                    GlobalDB = d.GlobalDB,
                    MobileAccess = d.MobileAccess,
                    Updatable = d.Updatable,
                    BAQIDs = tables?.DashboardBAQ?
                        .Where(db => db.Company == d.Company && db.ProductID == d.ProductID &&
                                     db.DefinitionID == d.DefinitionID)
                        .Select(db => db.QueryID).ToList(),
                    MenuLinks = tables?.DashboardMenuLink?
                        .Where(ml => ml.DefinitionID.Equals(d.DefinitionID))
                        .Select(ml => new MenuLink()
                        {
                            MenuID = ml.MenuID,
                            Location = string.Join("\\", ml.FullMenuPathList?.Split('~')
                                .Select(p => p.Split('`')[1]).Reverse() ?? new string[0])
                        }).ToList(),
                    RunTime = tables?.DashboardMenuLink?
                        .Any(ml => ml.DefinitionID.Equals(d.DefinitionID) &&
                                   ml.RunTime) ?? false,
                    NumberOfViews = NumberOfViewsIn(d),
                    NumberOfCustomizations = NumberOfCustomizationsIn(d),
                    Compatible = true
                }));
        }

        /// <summary>
        /// Parses each dashboard's joined chunk text and stores the result on Chunks.
        /// </summary>
        private void StoreChunkXmlOnDashboardsIn(DashboardData tables)
        {
            var lookup = new DashboardXmlDictionary(tables.DashboardChunk);
            foreach (var dashboard in tables?.Dashboard ?? new System.Collections.Generic.List<Dashboard>(0))
            {
                // Each dashboard is parsed on its own. A parse failure is logged with the
                // dashboard's ID and company, its Chunks stays empty, and the loop continues with
                // the next dashboard.
                try
                {
                    if (lookup.TryGetValue(dashboard, out var xml))
                    {
                        dashboard.Chunks = XDocument.Parse(xml);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Failed to parse XML for dashboard {dashboard.DefinitionID} " +
                                      $"in company {dashboard.Company}: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Counts only direct children of the root whose local name is DashboardView, so the
        /// namespace is ignored; it returns 0 when there is no root.
        /// </summary>
        private int NumberOfViewsIn(Dashboard dashboard) =>
            dashboard.Chunks.Root?.Elements()
                .Count(element => element.Name.LocalName == "DashboardView") ?? 0;

        /// <summary>
        /// Uses the same rule as the view count, applied to DashboardViewCustomizations elements.
        /// </summary>
        private int NumberOfCustomizationsIn(Dashboard dashboard) =>
            dashboard.Chunks.Root?.Elements()
                .Count(element => element.Name.LocalName == "DashboardViewCustomizations") ?? 0;
    }
}
