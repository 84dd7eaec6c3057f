using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    /// <summary>
    /// A group is a folder that holds a group.xml. Its Name and Uid come from the EntryData built
    /// from that file's "group" root, and its measurements are the measurement.xml files in its
    /// immediate subfolders. GroupManager finds the group of a measurement from the parent of the
    /// measurement's folder. It caches each Group under that parent's full path, so repeated
    /// lookups return the same object.
    /// </summary>
    public class Group : global::Entry.Workflows.DataEntry
    {
        public EntryData EntryData { get; }
        public string Folder { get; }
        public override string Name => EntryData.Name;
        public override string Uid => EntryData.Uid;

        /// <summary>
        /// The name is passed through to EntryData; GroupManager supplies the folder's own name
        /// here.
        /// </summary>
        public Group(string xmlFile, string folder, string name)
        {
            XmlNode root = XmlParserHelper.ParseXmlRoot( XmlParserHelper.ParseXmlNodeListFromFile( xmlFile ), "group" );
            EntryData = new EntryData( root, name );
            Folder = folder;
        }

        public List<string> GetMeasurementXmlFiles()
        {
            var retVal = new List<string>();
            var di = new DirectoryInfo(Folder);
            // A missing folder yields an empty list rather than an exception.
            if (di.Exists)
            {
                // Only one level is searched, in the order GetDirectories returns; subfolders
                // without a measurement.xml are skipped.
                DirectoryInfo[] subDirs = di.GetDirectories();
                foreach ( DirectoryInfo subDir in subDirs )
                {
                    var xmlFile = Path.Combine( subDir.FullName, "measurement.xml" );
                    if (File.Exists(xmlFile))
                        retVal.Add( xmlFile );
                }
            }
            return retVal;
        }
        
        public class GroupManager
        {
            /// <summary>
            /// Keyed by the parent folder's full path, so two groups in different places with the
            /// same folder name keep separate entries.
            /// </summary>
            private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();

            /// <summary>
            /// For a measurement in folder /data/g1/m1, this looks in /data/g1 and names the group
            /// "g1". Without a group.xml it returns null and caches nothing, so the disk is checked
            /// again on the next call.
            /// </summary>
            public Group Get(Measurement measurement)
            {
                var parent = new DirectoryInfo( measurement.Folder ).Parent;
                string name = parent.Name;
                // TryGetValue leaves group null when the path is not cached yet.
                _groups.TryGetValue( parent.FullName, out var group );
                if ( group == null )
                {
                    string groupXmlFile = Path.Combine( parent.FullName, "group.xml" );
                    if ( File.Exists( groupXmlFile ) )
                        _groups.Add( parent.FullName, @group = new Group(groupXmlFile, parent.FullName, name) );
                }
                return group;
            }

            /// <summary>
            /// Once a folder's group is cached, later calls reuse that object even if group.xml has
            /// since changed on disk.
            /// </summary>
            public List<Group> Get(List<Measurement> measurements)
            {
                var retVal = new List<Group>();
                foreach ( var measurement in measurements )
                {
                    var group = Get( measurement );
                    // Keeps first-seen order and drops measurements with no group; repeats are
                    // found by reference, which the cache makes the same object per folder.
                    if ( group != null && !retVal.Contains( group ) )
                        retVal.Add( group );
                }
                return retVal;
            }
        }
    }
}
