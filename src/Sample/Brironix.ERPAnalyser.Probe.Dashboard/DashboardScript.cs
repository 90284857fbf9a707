/*
 * Gathers the dashboards that are flagged neither delivered nor system from the database through
 * LINQ to SQL and packs them, with their queries, stored chunks and menu links, into one
 * DashboardData result. Run loads the qualifying definitions, their joined query and chunk rows,
 * every menu row and the set of updatable queries, then builds the output records in memory. For
 * each dashboard it derives an assembly file name with AssemblyNameFor and matches menu rows
 * against that name and the definition ID. GetMenuFullPath then climbs each matched menu's parent
 * chain to record its path.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using Brironix.ERPAnalyser.Core;

namespace Brironix.ERPAnalyser.Probe.Scripts {
    [ProbeScript("Dashboards")]
    public class DashboardScript : ProbeScript<DashboardData> {
        /// <summary>
        /// Each [Column] without a Name binds to the column named like the property, so property
        /// names must match the table's column names exactly.
        /// </summary>
        [Table(Name = "Ice.DashBdDef")]
        public class TblDashBdDef {
            [Column]
            public bool Delivered { get; set; }

            [Column]
            public bool SystemFlag { get; set; }

            [Column]
            public string DefinitionID { get; set; }
            
            [Column]
            public string Company { get; set; }

            [Column]
            public string GlbCompany { get; set; }
            
            [Column]
            public string ProductID { get; set; }

            [Column]
            public string Description { get; set; }

            [Column]
            public DateTime? LastUpdated { get; set; }

            [Column]
            public string LastUpdatedBy { get; set; }

            [Column]
            public bool GlobalDB { get; set; }

            [Column]
            public bool MobileAccess { get; set; }

            [Column]
            public byte[] SysRevID { get; set; }

            [Column]
            public Guid SysRowID { get; set; }
        }

        [Table(Name = "Ice.DashBdBAQ")]
        public class TblDashBdBAQ {
            [Column]
            public string Company { get; set; }

            [Column]
            public string ProductID { get; set; }

            [Column]
            public string DefinitionID { get; set; }

            [Column]
            public string QueryID { get; set; }

            [Column]
            public string GlbCompany { get; set; }
        }

        [Table(Name = "Ice.Menu")]
        public class TblMenu {
            [Column]
            public string MenuID { get; set; }

            [Column]
            public string OptionType { get; set; }

            [Column]
            public string MenuDesc { get; set; }

            [Column]
            public string Program { get; set; }

            [Column]
            public string ParentMenuID { get; set; }

            [Column]
            public string Arguments { get; set; }
        }

        [Table(Name = "Ice.DashBdChunk")]
        public class TblDashBdChunk {
            [Column]
            public string Company { get; set; }

            [Column]
            public string ProductID { get; set; }

            [Column]
            public string GlbCompany { get; set; }

            [Column]
            public string DefinitionID { get; set; }

            [Column]
            public int SeqNum { get; set; }

            [Column]
            public string Chunk { get; set; }
        }
        
        [Table(Name="Ice.QueryHdr")]
        public class TblQueryHdr {
            [Column]
            public string QueryID { get; set; }

            [Column]
            public string Company { get; set; }

            [Column]
            public bool Updatable { get; set; }
        }

        public override DashboardData Run() {
            // The same two-flag filter is repeated in both joins below, so the definitions, query
            // rows and chunk rows all cover the same set of dashboards.
            List<TblDashBdDef> dashboards = Db.GetTable<TblDashBdDef>().Where(def => !def.Delivered && !def.SystemFlag).ToList();
            // The anonymous-type join keys must have the same property names in the same order on
            // both sides, or the keys do not compare equal and the query fails to build.
            var dashboardBAQs = (from d in Db.GetTable<TblDashBdDef>()
                                join b in Db.GetTable<TblDashBdBAQ>() on
                                new { d.Company, d.ProductID, d.GlbCompany, d.DefinitionID } equals
                                new { b.Company, b.ProductID, b.GlbCompany, b.DefinitionID }
                                 where !d.Delivered && !d.SystemFlag
                                select b).ToList();
            var dashboardChunks = (from d in Db.GetTable<TblDashBdDef>()
                                join c in Db.GetTable<TblDashBdChunk>() on
                                new { d.Company, d.ProductID, d.GlbCompany, d.DefinitionID } equals
                                new { c.Company, c.ProductID, c.GlbCompany, c.DefinitionID }
                                   where !d.Delivered && !d.SystemFlag
                                   select c).ToList();

            // The whole menu table is held in memory because each dashboard scans it and each path
            // walk looks up parents repeatedly.
            var menus = Db.GetTable<TblMenu>().ToList();
            // Tuple compares its components by value, so the Contains check in the loop matches on
            // Company and QueryID content.
            var updatableBAQIDs = new HashSet<Tuple<string, string>>(Db.GetTable<TblQueryHdr>().Where(baq => baq.Updatable).Select(baq => Tuple.Create(baq.Company, baq.QueryID)));

            var list = new List<Dashboard>();
            var dashBAQList = new List<DashboardBAQ>();
            var dashChunkList = new List<DashboardChunk>();
            var dashMenuList = new List<DashboardMenuLink>();

            foreach (var dashbd in dashboards)
			{
                var dashboard = new Dashboard();
                dashboard.Company = dashbd.Company;
                dashboard.ProductID = dashbd.ProductID;
                dashboard.GlbCompany = dashbd.GlbCompany;
                dashboard.DefinitionID = dashbd.DefinitionID;
                dashboard.Description = dashbd.Description;
                dashboard.LastUpdated = dashbd.LastUpdated;
                dashboard.LastUpdatedBy = dashbd.LastUpdatedBy;
                dashboard.GlobalDB = dashbd.GlobalDB;
                dashboard.MobileAccess = dashbd.MobileAccess;
                // Starts false and becomes true if any one of the dashboard's queries appears in
                // the updatable set.
                dashboard.Updatable = false;
                dashboard.SysRowID = dashbd.SysRowID.ToString();
                // Not taken from the source row, so every dashboard gets "0".
                dashboard.SysRevID = "0";

                // Picks this dashboard's rows out of the preloaded join result by the same
                // four-part key, without another database query.
                var baqs = from baq in dashboardBAQs where baq.Company == dashbd.Company && baq.ProductID == dashbd.ProductID && baq.GlbCompany == dashbd.GlbCompany && baq.DefinitionID == dashbd.DefinitionID select baq;
                foreach (var baq in baqs)
                {
                    if (updatableBAQIDs.Contains(Tuple.Create(baq.Company, baq.QueryID))) {
                        dashboard.Updatable = true;
                    }
                    var dashboardBAQ = new DashboardBAQ();
                    dashboardBAQ.Company = baq.Company;
                    dashboardBAQ.ProductID = baq.ProductID;
                    dashboardBAQ.DefinitionID = baq.DefinitionID;
                    dashboardBAQ.QueryID = baq.QueryID;
                    dashBAQList.Add(dashboardBAQ);
                }

                list.Add(dashboard);

                var assemblyName = AssemblyNameFor(dashbd);

                // For DefinitionID "ABC", a type "D" row matches when Arguments is "-d ABC"; a
                // type "C" row matches when Program equals the assembly name or Arguments is "-d "
                // plus that name.
                var menuItems =
                    from menu in menus
                    where (menu.OptionType == "D" && menu.Arguments == string.Format("-d {0}", dashbd.DefinitionID)) ||
                          (menu.OptionType == "C" && (menu.Program == assemblyName || menu.Arguments == string.Format("-d {0}", assemblyName)))
                    select menu;

                foreach (var menu in menuItems.ToList())
                {
                    // Type "C" rows are recorded as run-time links and type "D" rows as the other
                    // kind.
                    bool bRunTime = menu.OptionType == "C";
                    // Deduplicates across all dashboards by MenuID and RunTime, so a menu matched
                    // by two dashboards is linked only to the first one processed.
                    int cnt = (from menuLink in dashMenuList where menuLink.MenuID == menu.MenuID && menuLink.RunTime == bRunTime select menuLink).Count();
                    if (cnt == 0)
                    {
                        var dashboardMenuLink = new DashboardMenuLink();
                        dashboardMenuLink.MenuID = menu.MenuID;
                        dashboardMenuLink.DefinitionID = dashbd.DefinitionID;
                        dashboardMenuLink.RunTime = bRunTime;
                        dashboardMenuLink.MenuDesc = menu.MenuDesc;
                        dashboardMenuLink.FullMenuPathList = GetMenuFullPath(menu, menus);
                        dashMenuList.Add(dashboardMenuLink);
                    }
                }
            }

            // Chunks are copied in the order the join returned them; nothing here sorts them by
            // SeqNum.
            foreach (var chunk in dashboardChunks)
            {
                var dashboardChunk = new DashboardChunk();
                dashboardChunk.Chunk = chunk.Chunk;
                dashboardChunk.Company = chunk.Company;
                dashboardChunk.DefinitionID = chunk.DefinitionID;                
                dashboardChunk.GlbCompany = chunk.GlbCompany;
                dashboardChunk.ProductID = chunk.ProductID;
                dashboardChunk.SeqNum = chunk.SeqNum;
                dashChunkList.Add(dashboardChunk);
            }

            return new DashboardData {
                Dashboard = list,
                DashboardBAQ = dashBAQList,
                DashboardChunk = dashChunkList,
                DashboardMenuLink = dashMenuList
            };
        }
        /// <summary>
        /// Builds "MenuID`MenuDesc" segments joined by "~", starting at the menu itself and
        /// climbing through ParentMenuID. For menu X ("Report") under P ("Sales") under MAINMENU,
        /// the first call appends "X`Report" and recurses with isParent true. That call appends
        /// "~P`Sales" and recurses once more; the next call sees MAINMENU and returns
        /// "X`Report~P`Sales".
        /// </summary>
        private string GetMenuFullPath(TblMenu objMenu, List<TblMenu> lstmenu, string strMenuList = "", bool isParent = false)
        {
            // The first call looks up the menu's own ID, and each recursive call looks up the
            // parent of the row just found.
            string strMid = isParent ? objMenu.ParentMenuID : objMenu.MenuID;

            // The MAINMENU root ends the walk and is never added to the path.
            if (strMid == "MAINMENU") //We're at the top...
            {
                return strMenuList;
            }

            objMenu = lstmenu.Find(delegate(TblMenu bm) { return bm.MenuID == strMid; });
            // An ID absent from the list, or a row with an empty parent, ends the walk with the
            // path built so far.
            if (objMenu != null)
            {
                if (!string.IsNullOrEmpty(strMenuList)) { strMenuList = strMenuList + "~"; }
                strMenuList = string.Format("{0}{1}`{2}", strMenuList, strMid, objMenu.MenuDesc);
                if (!string.IsNullOrEmpty(objMenu.ParentMenuID)) { return GetMenuFullPath(objMenu, lstmenu, strMenuList, true); }
            }
            return strMenuList;
        }
        /// <summary>
        /// Turns dashes into underscores and reshapes the part after the last dot. For example,
        /// "Sales-Dash.1" becomes "Sales_Dash.1", then "Sales_DashApp1", giving
        /// "Ice.UI.App.Sales_DashApp1.dll". A dot at position 0 or no dot leaves both rules unused.
        /// </summary>
        private string AssemblyNameFor(TblDashBdDef dashboard) {
			var name = dashboard.DefinitionID;
			name = name.Replace("-", "_");

            // This trailing-dot case must run first: appending "AppBuilder" means the next line
            // never takes the first character of an empty tail. For example, "Foo." becomes
            // "Foo.AppBuilder".
            if (name.IndexOf(".") > 0 && name.Substring(name.LastIndexOf(".") + 1).Length <= 0) { name = name + "AppBuilder"; }
            if (name.IndexOf(".") > 0 && IsNum(name.Substring(name.LastIndexOf(".") + 1).Substring(0, 1))) { name = name.Substring(0, name.LastIndexOf(".")) + "App" + name.Substring(name.LastIndexOf(".") + 1); }

			return string.Format("Ice.UI.App.{0}.dll", name);
        }
		/// <summary>
		/// Here it is given one character, so it returns true when that character parses as a
		/// decimal under the current culture, such as a digit.
		/// </summary>
		private bool IsNum(string text)
		{
			if (decimal.TryParse(text, out _))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
    }
}
