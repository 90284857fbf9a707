/*
 * Maps rows of a dashboard export onto plain classes through XmlSerializer attributes, with
 * DashboardData as the root that holds the dashboard, BAQ, menu-link and chunk lists. A
 * dashboard's own XML is stored split across DashboardChunk rows. DashboardXmlDictionary joins
 * those pieces in SeqNum order under a four-part key, and a Dashboard finds its joined text
 * through Key(). The parsed result is kept on Chunks, which the serializer skips, so it must be
 * filled after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Brironix.ERPAnalyser.Probe
{
    public class Dashboard
    {
        /// <summary>
        /// Starts as an empty XDocument whose Root is null, so code that reads Root gets null until
        /// parsed chunk XML is assigned.
        /// </summary>
        [XmlIgnore] public XDocument Chunks { get; set; } = new XDocument();

        [XmlElement(ElementName = "Company")] public string Company { get; set; }

        [XmlElement(ElementName = "ProductID")]
        public string ProductID { get; set; }

        [XmlElement(ElementName = "GlbCompany")]
        public string GlbCompany { get; set; }

        [XmlElement(ElementName = "DefinitionID")]
        public string DefinitionID { get; set; }

        [XmlElement(ElementName = "Description")]
        public string Description { get; set; }

        [XmlElement(ElementName = "LastUpdated")]
        public DateTime? LastUpdated { get; set; }

        [XmlElement(ElementName = "LastUpdatedBy")]
        public string LastUpdatedBy { get; set; }

        [XmlElement(ElementName = "GlobalDB")] public bool GlobalDB { get; set; }

        [XmlElement(ElementName = "MobileAccess")]
        public bool MobileAccess { get; set; }

        [XmlElement(ElementName = "Updatable")]
        public bool Updatable { get; set; }

        [XmlElement(ElementName = "SysRowID")] public string SysRowID { get; set; }

        [XmlElement(ElementName = "SysRevID")] public string SysRevID { get; set; }

        /// <summary>
        /// The component order must match DashboardChunk.DashboardKey, because tuples are equal
        /// only when each position is equal; a different order would make every lookup miss.
        /// </summary>
        public Tuple<string, string, string, string> Key() =>
            Tuple.Create(DefinitionID, Company, ProductID, GlbCompany);
    }

    [XmlRoot(ElementName = "t-DashboardBAQ")]
    public class DashboardBAQ
    {
        [XmlElement(ElementName = "Company")] public string Company { get; set; }

        [XmlElement(ElementName = "ProductID")]
        public string ProductID { get; set; }

        [XmlElement(ElementName = "DefinitionID")]
        public string DefinitionID { get; set; }

        [XmlElement(ElementName = "QueryID")] public string QueryID { get; set; }
    }

    [XmlRoot(ElementName = "DashboardData")]
    public class DashboardData
    {
        [XmlElement(ElementName = "t-Dashboard")]
        public List<Dashboard> Dashboard { get; set; }

        [XmlElement(ElementName = "t-DashboardBAQ")]
        public List<DashboardBAQ> DashboardBAQ { get; set; }

        [XmlElement(ElementName = "t-DashboardMenuLink")]
        public List<DashboardMenuLink> DashboardMenuLink { get; set; }

        [XmlElement(ElementName = "t-DashboardChunk")]
        public List<DashboardChunk> DashboardChunk { get; set; }

        /// <summary>
        /// Declared in the xmlns namespace, so it captures the xmlns:xsi declaration on the root
        /// element rather than an ordinary attribute.
        /// </summary>
        [XmlAttribute(AttributeName = "xsi", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Xsi { get; set; }
    }

    public class DashboardMenuLink
    {
        [XmlElement(ElementName = "DefinitionID")]
        public string DefinitionID { get; set; }

        [XmlElement(ElementName = "MenuID")] public string MenuID { get; set; }

        [XmlElement(ElementName = "MenuDesc")]
        public string MenuDesc { get; set; }

        [XmlElement(ElementName = "FullMenuPathList")]
        public string FullMenuPathList { get; set; }

        [XmlElement(ElementName = "RunTime")] public bool RunTime { get; set; }
    }

    public class DashboardChunk
    {
        [XmlElement(ElementName = "Company")] public string Company { get; set; }

        [XmlElement(ElementName = "ProductID")]
        public string ProductID { get; set; }

        [XmlElement(ElementName = "GlbCompany")]
        public string GlbCompany { get; set; }

        [XmlElement(ElementName = "DefinitionID")]
        public string DefinitionID { get; set; }

        /// <summary>
        /// Sets the order in which Chunk texts are joined for one dashboard; row order in the
        /// source does not matter.
        /// </summary>
        [XmlElement(ElementName = "SeqNum")] public int SeqNum { get; set; }

        [XmlElement(ElementName = "Chunk")] public string Chunk { get; set; }

        /// <summary>
        /// Built in the same order as Dashboard.Key so that a chunk and its dashboard produce equal
        /// tuples.
        /// </summary>
        public Tuple<string, string, string, string> DashboardKey() =>
            Tuple.Create(DefinitionID, Company, ProductID, GlbCompany);
    }

    /// <summary>
    /// Rebuilds each dashboard's full XML text from its chunk rows, grouped by the four-part
    /// dashboard key.
    /// </summary>
    internal class DashboardXmlDictionary
    {
        public DashboardXmlDictionary(IEnumerable<DashboardChunk> chunks)
        {
            // A null sequence is treated as empty and leaves the dictionary with no entries.
            var query = chunks ?? new DashboardChunk[] { };
            // Sorting every row once before grouping gives each key its pieces in ascending
            // SeqNum, even when rows for different dashboards are interleaved. OrderBy is stable,
            // so pieces with equal SeqNum keep their input order. For example, "/>" with SeqNum 2
            // and "<Root" with SeqNum 1 join to "<Root/>".
            foreach (var chunk in query.OrderBy(chunk => chunk.SeqNum))
            {
                var key = chunk.DashboardKey();
                // The first chunk seen for a key creates its builder, and later chunks for that
                // key append to the same builder.
                if (!Data.TryGetValue(key, out var text))
                {
                    Data[key] = text = new System.Text.StringBuilder();
                }

                text.Append(chunk.Chunk);
            }
        }

        /// <summary>
        /// Tuple keys compare by value, so separate tuple instances holding equal strings reach the
        /// same entry.
        /// </summary>
        private Dictionary<Tuple<string, string, string, string>, System.Text.StringBuilder> Data { get; } =
            new Dictionary<Tuple<string, string, string, string>, System.Text.StringBuilder>();

        /// <summary>
        /// Returns the joined text for the dashboard's key. When no chunk shares that key, it
        /// returns false and sets xml to null.
        /// </summary>
        public bool TryGetValue(Dashboard dashboard, out string xml)
        {
            if (Data.TryGetValue(dashboard.Key(), out var text))
            {
                xml = text.ToString();
                return true;
            }

            xml = null;
            return false;
        }
    }
}
