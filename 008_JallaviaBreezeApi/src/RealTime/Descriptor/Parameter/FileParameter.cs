/*
 * Stores a file path in the parameter text and can expand '$' placeholders, named after
 * FileConstant values, into folders under the workflow's workspace path.
 */
using System.IO;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

    public class FileParameter : TextParameter
    {
        public FileParameter(string name = "file", string text = "")
            : base(name, text)
        {
            
        }
        public string GetFile()
        {
            // An empty text counts as no file and gives null.
            string pathOrFilename = ValueStr;
            if (pathOrFilename.Length > 0)
            {
                return pathOrFilename;
            }
            return null;
        }

        public string GetFileUsingConstants(RtWorkflow workflow)
        {
            string file = GetFile();
            // Placeholders are expanded only when the workflow has an XML file; otherwise the text
            // comes back unchanged.
            if (workflow.XmlFile != null)
            {
                string wsPath = workflow.WorkspacePath.WsPath;
                if (file != null && file.Length > 0)
                {
                    foreach (FileConstant value in System.Enum.GetValues(typeof(FileConstant)))
                    {
                        // The token is '$' plus the lowercased constant name; for example
                        // '$record' becomes the workspace path combined with 'Record'.
                        string text = "$" + value.ToString().ToLower();
                        if (file.Contains(text))
                        {
                            file = file.Replace(text, Path.Combine(wsPath, GetPath(workflow, value)));
                        }
                    }
                    return file;
                }
            }
            return file;
        }
        
        private static string GetPath(RtWorkflow workflow, FileConstant constant)
        {
            // The Workflow constant maps to that workflow's own folder under Record. Workspace and
            // unmatched constants add nothing, which leaves the workspace path itself.
            if (constant.Equals(FileConstant.Workflow) && workflow != null)
            {
                return Path.Combine("Record", workflow.Name);
            }
            return constant switch
            {
                FileConstant.Workspace => "", 
                FileConstant.Play => "Play", 
                FileConstant.Record => "Record", 
                _ => "", 
            };
        }
    }
