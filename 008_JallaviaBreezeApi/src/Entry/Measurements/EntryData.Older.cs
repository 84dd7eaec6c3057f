/*
 * Holds an entry's id, name, creation date, author and source version as plain members.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class EntryData
{
    public string Uid { get; private set; }
    public string Name;
    public string CreatedDate;
    public string CreatedBy;

    public string SourceVersion;
}
