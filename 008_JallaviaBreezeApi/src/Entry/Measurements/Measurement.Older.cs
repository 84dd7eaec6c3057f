/*
 * Holds a measurement's identifiers, symbolic name, order values, cache flag, name and entry data
 * as plain members, with no behaviour of its own. SymbolicName defaults to "Unknown" and SortOrder
 * to 7777777.
 */
using System.Collections.Concurrent;
using System.Xml.Serialization;
using Breeze.API.Libraries;
using Breeze.DataTypes.Common;
using Breeze.DataTypes.API.Response.Measurement;
using Breeze.IO;
using DataTypes.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jallavia.Breeze.Api.Entry.Measurements.OscillatorProperties;
using Jallavia.Breeze.Api.Entry.Measurements.PeakList;
using Jallavia.BreezeClientCore;
using Jallavia.Breeze.Measurement;
using Jallavia.Breeze.Measurement.Simulation;
using Jallavia.Breeze.OptoDecode;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class Measurement
{
    public string Uid;
    public string GroupUid;
    public string MethodUid;
    public string SymbolicName { get; set; } = "Unknown";

    public int Order;


    public int SortOrder = 7777777;
    
    /// <summary>
    /// Only a flag here; nothing in this class reads it.
    /// </summary>
    public bool DoNotReadFromDataCache;

    public string Name;
    
    public EntryData EntryData { get; set; }
}
