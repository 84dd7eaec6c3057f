/*
 * Keeps a list of comments that are read from and written back to XML. ParseComments turns each
 * direct "comment" child of a node into a Comment. Each Comment takes its fields from child
 * elements named value, createddate, createdby and type. AddComments writes the list back under a
 * new "comments" element, using the same element names.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Extensions;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Measurements
{
    public class CommentList
    {
        private readonly List<Comment> _comments = new List<Comment>();

        /// <summary>
        /// This returns the internal list itself, so changes a caller makes to it also change Size,
        /// the indexer and what AddComments writes.
        /// </summary>
        public List<Comment> List => _comments;

        public Comment this[int index] => _comments[index];

        public int Size => _comments.Count;

        public void Add(Comment comment)
        {
            _comments.Add(comment);
        }

        public void ParseComments(XmlNode node)
        {
            var list = node.ChildNodes;
            // Only direct children named exactly "comment" are read, and the match is
            // case-sensitive. Parsed comments are appended to the existing list, so parsing the
            // same node twice stores each comment twice.
            for (var i = 0; i < list.Count; ++i)
            {
                if (list[i].Name.Equals("comment"))
                {
                    _comments.Add(new Comment(list[i]));
                }
            }
        }

        public void AddComments(XmlNode parent)
        {
            var commentsNode = XmlParserHelper.AddElement(parent, "comments");
            foreach (var comment in _comments.WhereNotNull())
            {
                var commentNode = XmlParserHelper.AddElement(commentsNode, "comment");
                // The children are written in a different order from the one ParseComments sees,
                // but parsing matches by name, so a round trip keeps every field.
                XmlParserHelper.AddElement(commentNode, "value", comment.Text);
                XmlParserHelper.AddElement(commentNode, "createdby", comment.CreatedBy);
                XmlParserHelper.AddElement(commentNode, "createddate", comment.Date);
                XmlParserHelper.AddElement(commentNode, "type", comment.SourceType);
            }
        }

        public class Comment
        {
            public readonly string Text;
            public readonly string Date;
            public readonly string CreatedBy;
            public readonly string SourceType;

            public Comment(XmlNode node)
            {
                var children = node.ChildNodes;

                // A field with no matching child stays null. If a name appears twice, the later
                // element wins.
                for (var i = 0; i < children.Count; ++i)
                {
                    var nodeName = children[i].Name;
                    if (nodeName.Equals("value"))
                    {
                        Text = children[i].InnerText;
                    }
                    else if (nodeName.Equals("createddate"))
                    {
                        Date = children[i].InnerText;
                    }
                    else if (nodeName.Equals("createdby"))
                    {
                        CreatedBy = children[i].InnerText;
                    }
                    else if (nodeName.Equals("type"))
                    {
                        SourceType = children[i].InnerText;
                    }
                }
            }

            public override string ToString()
            {
                // This is null when the comment had no value element.
                return Text;
            }
        }
    }
}
