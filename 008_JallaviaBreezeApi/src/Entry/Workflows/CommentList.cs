/*
 * Reads and writes a list of comments as XML. ParseComments walks the direct children of a node
 * and turns each one named "comment" into a Comment. That Comment picks its text, creation date
 * and author out of its own "value", "createddate" and "createdby" children. AddComments writes
 * the list back out in the same shape under a single "comments" element. Parsing appends to what
 * is already in the list, so parsing twice gives duplicates.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Entry.Workflows;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
    public class CommentList
    {
        /// <summary>
        /// The field is readonly, but the list itself stays mutable; ParseComments adds to it and
        /// never clears it.
        /// </summary>
        public readonly List<Comment> Comments = new List<Comment>();

        public void ParseComments(XmlNode node)
        {
            XmlNodeList childNodes = node.ChildNodes;
            for (int i = 0; i < childNodes.Count; i++)
            {
                string nodeName = childNodes.Item( i ).Name;
                const string commentEl = "comment";
                // Other child elements are skipped without error.
                if ( StringHelper.EqualsIgnoreCase( nodeName, commentEl ) )
                    Comments.Add( new Comment( childNodes.Item( i ) ) );
            }
        }

        public void AddComments(XmlNode parent)
        {
            // The wrapper is requested before the loop, so it is added even when Comments is
            // empty.
            XmlElement parentNode = XmlParserHelper.AddElement( parent, "comments" );
            foreach ( Comment comment in Comments )
            {
                XmlElement nodeEl = XmlParserHelper.AddElement( parentNode, "comment" );
                XmlParserHelper.AddElement( nodeEl, "value", comment.TextContent );
                XmlParserHelper.AddElement( nodeEl, "createdby", comment.CreatedBy );
                XmlParserHelper.AddElement( nodeEl, "createddate", comment.CreatedDate);
            }
        }

        public class Comment
        {
            public readonly String TextContent;
            public readonly String CreatedDate;
            public readonly String CreatedBy;

            /// <summary>
            /// Any value left out becomes "NA".
            /// </summary>
            public Comment(string textContent = "NA", string createdDate = "NA", string createdBy = "NA")
            {
                TextContent = textContent;
                CreatedDate = createdDate;
                CreatedBy = createdBy;
            }

            /// <summary>
            /// Values missing from the XML stay null here, not "NA". Unknown children are ignored,
            /// and if a child repeats, its last occurrence wins.
            /// </summary>
            public Comment(XmlNode node)
            {
                XmlNodeList children = node.ChildNodes;
                for (int i = 0; i < children.Count; i++)
                {
                    string nodeName = children.Item( i ).Name;
                    const string valueEl = "value";
                    if ( StringHelper.EqualsIgnoreCase( nodeName, valueEl ) )
                        TextContent = children.Item( i ).InnerText;
                    else
                    {
                        const string createDateEl = "createddate";
                        if ( StringHelper.EqualsIgnoreCase( nodeName, createDateEl ) )
                            CreatedDate = children.Item( i ).InnerText;
                        else
                        {
                            const string createdByEl = "createdby";
                            if ( StringHelper.EqualsIgnoreCase( nodeName, createdByEl ) )
                                CreatedBy = children.Item( i ).InnerText;
                        }
                    }
                }
            }
        }
    }
}
