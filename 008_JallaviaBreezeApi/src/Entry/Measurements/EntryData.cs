/*
 * Holds an entry's identity and authorship details, either created fresh with a new id or read
 * from the attributes of an XML root, and writes them back as attributes of a root element.
 * Missing optional attributes keep the field defaults, and the pinned flag is written only when
 * true, so an absent attribute reads back as false.
 */
using System;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.Entry.Measurements
{
    public class EntryData
    {
        public string Name;
        public string CreatedBy = "Administrator";
        public string CreatedDate;
        /// <summary>
        /// Read from the runtime for each instance; both constructors may overwrite it, from the
        /// workflow or from the file.
        /// </summary>
        public string SourceVersion = BreezeRuntimeUtil.GetVersionStrShort();
        private readonly bool _pinnedToStartPage;

        public EntryData(string name, RtWorkflow workflow)
        {
            Uid = UniqueUid.UniqueId;
            Name = name;
            // Local time as 14 digits, year first; WriteXmlAttributes uses the same format for
            // modifieddate.
            CreatedDate = DateTime.Now.ToString("yyyyMMddHHmmss");

            // A workflow that has entry data passes its creator and source version on, replacing
            // the defaults.
            if (workflow?.EntryData != null)
            {
                CreatedBy = workflow.EntryData.CreatedBy;
                SourceVersion = workflow.EntryData.SourceVersion;
            }
        }

        public EntryData(XmlNode xmlRoot, string name)
        {
            Name = name;
            // The id attribute is required: GetNamedItem returns null when it is missing, and
            // reading Value then throws.
            Uid = xmlRoot.Attributes.GetNamedItem("id").Value;
            var createdBy = xmlRoot.Attributes.GetNamedItem("createdby");
            if (createdBy != null)
            {
                CreatedBy = createdBy.Value;
            }
            var createdDate = xmlRoot.Attributes.GetNamedItem("createddate");
            if (createdDate != null)
            {
                CreatedDate = createdDate.Value;
            }
            var sourceVersion = xmlRoot.Attributes.GetNamedItem("sourceversion");
            if (sourceVersion != null)
            {
                SourceVersion = sourceVersion.Value;
            }
            var pinnedToStartPage = xmlRoot.Attributes.GetNamedItem("pinnedToStartPage");
            if (pinnedToStartPage?.Value != null)
            {
                // bool.Parse accepts only "True" or "False" in any letter case and throws a
                // FormatException on other text.
                _pinnedToStartPage = bool.Parse(pinnedToStartPage.Value);
            }
        }

        public string Uid { get; }

        public override string ToString()
        {
            // Falls back to the type name when Name is null.
            return Name == null ? base.ToString() : Name;
        }


        public void WriteXmlAttributes(XmlElement root, string ns)
        {
            root.SetAttribute("id", Uid);
            root.SetAttribute("createdby", CreatedBy);
            root.SetAttribute("createddate", CreatedDate);
            root.SetAttribute("sourceversion", SourceVersion);
            // Stamped with the current time on every call and never read back by the XML
            // constructor.
            var modifieddate = DateTime.Now;
            root.SetAttribute("modifieddate", modifieddate.ToString("yyyyMMddHHmmss"));
            if (_pinnedToStartPage)
            {
                root.SetAttribute("pinnedToStartPage", _pinnedToStartPage.ToString());
            }
            if (ns != null)
            {
                // Example: ns "Measurement" gives Jallavia.XML.MeasurementXml; a null ns writes no
                // such attribute.
                root.SetAttribute("xmlns:xsi", $"Jallavia.XML.{ns}Xml");
            }
            root.SetAttribute("name", Name);
        }
    }
}
