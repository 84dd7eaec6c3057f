using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    /// <summary>
    /// Ordered list of named identifiers that round-trips through XML "identifier" elements. Only
    /// names are written and read, so each parse builds new Identifier objects with new Uids.
    /// Equality between identifiers depends on the name alone.
    /// </summary>
    public class IdentifierList
    {
        public List<Identifier> List { get; } = new List<Identifier>();

        /// <summary>
        /// Appends without checking for an identifier with the same name.
        /// </summary>
        public void Add(Identifier identifier)
        {
            List.Add( identifier );
        }

        public int Count => List.Count;

        public void ParseIdentifiers(XmlNode node)
        {
            XmlNodeList childNodes = node.ChildNodes;
            for (int i = 0; i < childNodes.Count; i++)
            {
                string nodeName = childNodes.Item( i ).Name;
                const string identifierEl = "identifier" ;
                if ( StringHelper.EqualsIgnoreCase( nodeName, identifierEl ) )
                {
                    string name = childNodes.Item( i ).InnerText;
                    // The element's inner text becomes the name, and a new Uid is assigned on
                    // every parse.
                    Add( new Identifier( name ) );
                }
            }
        }

        /// <summary>
        /// Linear search that returns the first identifier whose name matches exactly, using
        /// ordinal, case-sensitive comparison. Returns null when none match.
        /// </summary>
        public Identifier GetIdentifier(string name)
        {
            foreach ( var i in List )
            {
                if ( i.Name.Equals( name ) )
                {
                    return i;
                }
            }
            return null;
        }

        public void AddIdentifiers(XmlElement parentNode)
        {
            XmlElement element = XmlParserHelper.AddElement(parentNode, "identifiers");
            foreach ( Identifier identifier in List )
            {
                XmlParserHelper.AddElement(element, "identifier", identifier.Name);
            }
        }
        
        public class Identifier 
        {
            public String Name;
            public String Uid;

            public Identifier(string name)
            {
                Name = name;
                // The Uid is not written by AddIdentifiers, so it does not survive saving and
                // reloading.
                Uid = UniqueUid.UniqueId;
            }

            /// <summary>
            /// Looks the value up in the sample's IdProperties and turns a null result into "".
            /// </summary>
            public string Value(Sample sample) 
            {
                String retVal = sample.IdProperties.GetValue(this);
                if (retVal != null)
                    return retVal;
                return "";
            }

            /// <summary>
            /// Compares hash codes, which depend only on Name. Two identifiers with the same name
            /// but different Uids therefore count as equal, for example in List.Contains.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj != null && GetHashCode() == obj.GetHashCode();
            }

            public override int GetHashCode()
            {
                // HashCode.Combine is seeded per process, so these values change between runs and
                // must not be stored.
                return HashCode.Combine(Name);
            }
        }
    }
}
